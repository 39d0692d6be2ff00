// Stand-in for the game's platform layer namespace Splatform, which src/ names in a using directive only.
namespace Splatform
{
    // The namespace needs one type to exist in the compiled assembly.
    public enum Platform { None = 0 }
}
