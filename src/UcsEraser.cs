/*
 * Eraser tool reached through one static instance; its click handler does nothing.
 */
using Architect.Objects.Tools;
using UnityEngine;

namespace UltimateChickenSpider;

public class UcsEraser : ToolObject
{
    public static readonly UcsEraser Instance = new();

    /// <summary>
    /// Passes the id "eraser", null and -2 to the base tool.
    /// </summary>
    public UcsEraser() : base("eraser", null, -2)
    {
    }

    public override string GetName()
    {
        return "Eraser";
    }

    public override string GetDescription()
    {
        return "Erases";
    }

    public override void Click(Vector3 mousePosition, bool first)
    {
    }
}
