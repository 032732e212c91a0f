/*
 * Pool entry that yields the shared eraser, weighted 30 per current placement up to 1000, e.g. 40
 * placements give 1000.
 */
using System;
using Architect.Objects;
using Architect.Objects.Tools;

namespace UltimateChickenSpider.Picker;

public class EraserElement : IPoolElement
{
    public SelectableObject Generate(int seed)
    {
        return UcsEraser.Instance;
    }

    public int GetWeight()
    {
        return Math.Min(30 * UcsEditManager.CurrentEdits.Placements.Count, 1000);
    }
}
