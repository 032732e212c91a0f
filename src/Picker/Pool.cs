/*
 * Weighted picker that can be nested, since a pool is itself a pool element.
 */
using System.Linq;
using Architect.Objects;
using UnityEngine;
using Random = UnityEngine.Random;

namespace UltimateChickenSpider.Picker;

public class Pool : IPoolElement
{
    private IPoolElement[] _elements;

    public Pool(params IPoolElement[] elements) => _elements = elements;

    public SelectableObject Generate(int seed)
    {
        Random.InitState(seed);
        // Draws in [0, total weight) and subtracts each weight in order; the first element that
        // drives it negative wins, e.g. weights 10 and 5 with a draw of 12 pick the second.
        var random = Random.RandomRangeInt(0, GetWeight());
        foreach (var element in _elements)
        {
            random -= element.GetWeight();
            if (random >= 0) continue;
            return element.Generate(Random.RandomRangeInt(0, int.MaxValue));
        }
        // Reached when the total weight is zero, because the draw is then 0.
        return null;
    }

    public int GetWeight()
    {
        return _elements.Sum(e => e.GetWeight());
    }
}
