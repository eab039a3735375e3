namespace MilaLio.Modules
{
    /// <summary>
    /// How a side of an edited presence is set: at the neighbouring authentication, now, at a time
    /// given by the user, or left open (the end only).
    /// </summary>
    public enum ValueType
    {
        Custom,
        Nearest,
        Now,
        UnsetValue
    }
}
