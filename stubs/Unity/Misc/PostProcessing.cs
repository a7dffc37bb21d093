// Stand-in for the Post-processing stack's ColorGrading: keeps the colour filter that is written to it.
namespace UnityEngine.Rendering.PostProcessing
{
    public class ParameterOverride<T> { public T value; public bool overrideState; }
    public class ColorParameter : ParameterOverride<Color> { }
    public class ColorGrading { public ColorParameter colorFilter = new ColorParameter { value = Color.white }; }
}
