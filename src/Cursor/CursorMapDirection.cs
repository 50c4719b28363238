namespace QuasaTec.Cursor
{
    /// <summary>
    /// Which angle drives the horizontal axis: pitch (the default) or roll.
    /// </summary>
    public enum CursorMapDirection
    {
        PitchRollToXY,
        RollPitchToXY
    }
}
