namespace Zalbetro.Engine.Gh.Shorthand;

/// <summary>
/// Value categories of the shorthand notation; order defines underlying int values.
/// </summary>
public enum VK
{
    Num,
    Str,
    Bool,
    Point,
    List,
    Interval,
    Ref,
    Color,
    Ident,
    Clear,
}
