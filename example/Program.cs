// The host's part: boots the stand-in game into a scene with a saved level, lets the stand-in loader
// create the plug-in, connects two players and plays one round as they would, then types each line of
// standard input into the chat. What it prints comes from the plug-in and its server addon.
using System;
using System.IO;
using System.Linq;
using Architect.Objects.Placeable;
using Architect.Placements;
using Architect.Placements.Placers;
using Architect.Sharer.States;
using BepInEx;
using Newtonsoft.Json;
using SSMP;
using UltimateChickenSpider;
using UltimateChickenSpider.Mp;
using UltimateChickenSpider.Mp.Data;
using UnityEngine;

const string scene = "Arena_01";
var picture = new Uri(Path.Combine(AppContext.BaseDirectory, "box.png")).AbsoluteUri;

Chainloader.Load(typeof(UltimateChickenSpiderPlugin).Assembly, typeof(GameManager).Assembly);
// The level as a user saved it in the editor: a Starting Point and, 12 units on, an End Point.
LevelLoader.Save(scene, new LevelData([Place("ucs_start", new(0, 0, 0)), Place("ucs_end", new(12, 0, 0))], [], [], []));
GameManager.Boot(scene);
Account.CurrentUserInfo = new() { PfpUrl = picture };
var net = NetHost.Start("Ada");
var bob = net.Connect("Bob", scene);
bob.PlayerContainer.transform.position = new(4, 0, 0);
Engine.Run(1);

Say("/ucs start");
RunUntil(() => Slots().Length > 0);
Engine.Run(1.5f);
var slots = Slots();
Input.mousePosition = slots[0].transform.position;
Engine.Run(.2f);
Console.WriteLine($"> Ada hovers over \"{GameObject.Find("Name Preview")?.GetComponent<UcsEditorUI.NamePreview>().currentText}\" and clicks");
Click();
var bobsPick = slots[1].GetComponent<UcsEditorUI.ImageSelector>();
Console.WriteLine($"> Bob picks {bobsPick.Target.GetName()}");
net.Send(bob, PacketId.DidSelect, new PickObjectPacket { Index = bobsPick.index });

RunUntil(() => GameObject.Find("[UCS] Cursor"));
var placements = UcsEditManager.CurrentEdits.Placements;
// Ada aims above the course and moves up each time the cursor blinks red.
for (var y = 150f; placements.Count == 0 && y < Screen.height; y += 50)
{
    Input.mousePosition = new(Screen.width / 2f + 300, Screen.height / 2f + y, 0);
    Engine.Run(.2f);
    Click();
    Engine.Run(.5f);
}
Console.WriteLine($"> Ada placed {placements.Count} object(s); Bob places his {bobsPick.Target.GetName()}");
var bobsPlacement = ((PlaceableObject)bobsPick.Target).PreparePlacement(new(6, -4, 0), Guid.NewGuid().ToString().Substring(0, 8) + " [UCS]", out _);
net.Send(bob, PacketId.DidPlace, new PlacePacket { Data = JsonConvert.SerializeObject(bobsPlacement, new ObjectPlacement.ObjectPlacementConverter()) });

RunUntil(() => !UcsEditManager.IsEditing && UcsEditManager.IsPlaying);
Engine.Run(1);
Console.WriteLine("> The race begins: Ada walks right, Bob falls");
net.Send(bob, PacketId.RoundInfo, new RoundInfoPacket { Won = false, UserPfp = picture });
for (var i = 0; i < 600 && !UcsEditManager.RoundOver; i++)
{
    HeroController.instance.Walk(new(8 / 60f, 0));
    Engine.Frame();
}
RunUntil(() => GameObject.Find("User Info"));
Engine.Frame();
foreach (var row in GameObject.Find("User Info").GetComponentsInChildren<UcsEditorUI.PlayerInfo>().Where(r => r.gameObject.activeSelf))
    Console.WriteLine($"  {row.userText.text,-10} {row.scoreText.text,-12} {row.newsText.text}");

for (string line; (line = Console.ReadLine()) != null;)
{
    Say(line);
    Engine.Run(3);
}
Console.WriteLine($"> Match running: {UcsEditManager.IsPlaying}");
return;

ObjectPlacement Place(string id, Vector3 pos) => PlaceableObject.RegisteredObjects[id].PreparePlacement(pos, null, out _);

GameObject[] Slots() => Enumerable.Range(0, 15).Select(i => GameObject.Find($"Object {i}")).Where(s => s).ToArray();

void Say(string line)
{
    Console.WriteLine($"> Ada types {line}");
    net.Chat(net.Local, line);
}

void Click()
{
    Input.SetKey(KeyCode.Mouse0, true);
    Engine.Frame();
    Input.SetKey(KeyCode.Mouse0, false);
    Engine.Frame();
}

void RunUntil(Func<bool> done)
{
    for (var i = 0; i < 60 * 30 && !done(); i++) Engine.Frame();
    if (!done()) throw new TimeoutException("The round did not get on");
}
