/*
 * Pool entry that draws random placeable objects from one category, optionally narrowed by a name
 * filter, and reports a fixed weight.
 */
using System;
using System.Linq;
using Architect.Objects;
using Architect.Objects.Categories;
using Architect.Objects.Placeable;
using UnityEngine;
using Random = UnityEngine.Random;

namespace UltimateChickenSpider.Picker;

public class CategoryElement : IPoolElement
{
    private readonly int _weight;
    private readonly SelectableObject[] _objects;

    public CategoryElement(Category category, int weight, Func<string, bool> filter = null)
    {
        _weight = weight;
        // The filter is called with each object's name; with no filter, every object in the
        // category is kept.
        _objects = filter == null ? category.GetObjects().ToArray() : category.GetObjects().Where(o => filter(o.GetName())).ToArray();
    }
    
    public SelectableObject Generate(int seed)
    {
        // Each pass reseeds Unity's shared generator, so equal seeds give equal picks; a
        // non-placeable pick is skipped by trying seed + 1.
        while (true)
        {
            Random.InitState(seed);
            if (_objects.ElementAt(Random.RandomRangeInt(0, _objects.Length)) is PlaceableObject o) return o;
            seed++;
        }
    }

    public int GetWeight()
    {
        return _weight;
    }
}
