using Architect.Objects;

namespace UltimateChickenSpider.Picker;

public interface IPoolElement
{
    /// <summary>
    /// The same seed gives the same object.
    /// </summary>
    SelectableObject Generate(int seed);

    int GetWeight();
}
