using UnityEngine.UIElements;

// A fluid's English name in its HUD colour.
public class FluidNameElement : Label
{
    public void SetFluid(FluidPrototypeId fluidId)
    {
        FluidPrototype fluid = FluidPrototypes.instance[fluidId];
        text = fluid.englishName;
        style.color = fluid.hudColor;
    }
}
