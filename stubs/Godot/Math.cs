// Stands in for the Godot engine (GodotSharp 4.4.1): the value types the game passes around.
namespace Godot;

public struct Vector2
{
    public float X, Y;
    public Vector2(float x, float y) { X = x; Y = y; }
}

public struct Vector2I
{
    public int X, Y;
    public Vector2I(int x, int y) { X = x; Y = y; }
    public readonly Vector2I Max(Vector2I with) => new(Math.Max(X, with.X), Math.Max(Y, with.Y));
    public static Vector2I operator +(Vector2I left, Vector2I right) => new(left.X + right.X, left.Y + right.Y);
    public static Vector2I operator -(Vector2I left, Vector2I right) => new(left.X - right.X, left.Y - right.Y);
    public static Vector2I operator /(Vector2I vec, int divisor) => new(vec.X / divisor, vec.Y / divisor);
}

public struct Rect2I
{
    public Vector2I Position { readonly get; set; }
    public Vector2I Size { readonly get; set; }
}

public struct Color
{
    public float R, G, B, A;
    public Color(float r, float g, float b, float a = 1) { R = r; G = g; B = b; A = a; }
}
