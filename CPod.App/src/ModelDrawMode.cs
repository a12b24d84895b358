/*
 * Selects how a model is drawn: wireframe, flat, or textured.
 */
using System.Text.Json;

namespace CPod.App
{
    public enum ModelDrawMode : int
    {
        Wireframe,
        Flat,
        Textured,
    }
}
