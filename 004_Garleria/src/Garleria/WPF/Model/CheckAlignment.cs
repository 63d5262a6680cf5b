namespace Garleria.WPF.Model
{
    public enum CheckAlignment
    {
        Left,
        Right
    }
}
