/// <summary>
/// Plain property bags for floating desktop lyrics: DesktopCaptionState carries one snapshot of
/// caption text, styling and playback timing, and its words array holds DesktopCaptionWord entries,
/// each with its text, start and duration. Neither type contains any logic.
/// </summary>
sealed class DesktopCaptionWord
{
    public string text { get; set; }
    public double startMs { get; set; }
    public double durationMs { get; set; }
}
sealed class DesktopCaptionState
{
    public string status { get; set; }
    public string identity { get; set; }
    public string key { get; set; }
    public string text { get; set; }
    public string translation { get; set; }
    public string font { get; set; }
    public int fontSize { get; set; }
    public int translationFontSize { get; set; }
    public double captionScale { get; set; }
    public string composition { get; set; }
    /// <summary>
    /// background and outlineEnabled are nullable, so an unset value stays distinct from false.
    /// </summary>
    public bool? background { get; set; }
    public int lineMode { get; set; }
    public int alignment { get; set; }
    public bool secondaryIsNext { get; set; }
    public string[] color { get; set; }
    public string[] outline { get; set; }
    public SurfacePalette palette { get; set; }
    public bool? outlineEnabled { get; set; }
    public bool word { get; set; }
    public bool playing { get; set; }
    public bool locked { get; set; }
    public double startMs { get; set; }
    public double endMs { get; set; }
    public double positionMs { get; set; }
    public double rate { get; set; }
    public double interpolationMs { get; set; }
    public DesktopCaptionWord[] words { get; set; }
}
