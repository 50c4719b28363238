namespace QuasaTec.Keyboard.Native
{
    /// <summary>
    /// Marks a native on-screen keyboard; its implementations offer their calls as static members.
    /// </summary>
    public interface IVirtualKeyboardNative
    {
    }
}
