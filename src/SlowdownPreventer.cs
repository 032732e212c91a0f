/*
 * Installs PlayMaker action hooks that skip hit-freeze effects and roar emitters in every scene.
 * Each hook finishes the action at once instead of running its original OnEnter.
 */
using System;
using Architect.Utils;
using HutongGames.PlayMaker.Actions;

namespace UltimateChickenSpider;

public static class SlowdownPreventer
{
    public static void Init()
    {
        // Block FreezeMoment
        HookUtils.Hook(typeof(SendMessage), nameof(SendMessage.OnEnter),
            (Action<Action<SendMessage>, SendMessage>)((orig, self) =>
            {
                // A SendMessage whose function name contains FreezeMoment is finished without
                // being sent; every other message runs through the original.
                if (self.functionCall.FunctionName.Contains("FreezeMoment"))
                {
                    self.Finish();
                }
                else
                {
                    orig.Invoke(self);
                }
            }));

        HookUtils.Hook(typeof(CreateObject), nameof(CreateObject.OnEnter),
            (Action<Action<CreateObject>, CreateObject>)((orig, self) =>
            {
                var go = self.gameObject.Value;
                // Objects carrying FreezeMomentOnEnable are not spawned, because enabling them
                // would set off the same freeze.
                if (go && go.GetComponent<FreezeMomentOnEnable>())
                {
                    self.Finish();
                }
                else
                {
                    orig.Invoke(self);
                }
            }));

        // Block roar emitters
        HookUtils.Hook(typeof(StartRoarEmitter), nameof(StartRoarEmitter.OnEnter),
            (Action<Action<StartRoarEmitter>, StartRoarEmitter>)((_, self) =>
            {
                // The original is never invoked, so no roar emitter is started.
                self.Finish();
            }));
    }
}
