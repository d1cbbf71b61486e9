using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public sealed class MiniPlayerFormTests
{
    static SurfacePalette Palette(string accent)
    {
        return new SurfacePalette { id = "art", background = "#102030", foreground = "#f0f0f0", muted = "#a0b0c0", accent = accent, accentText = "#000000" };
    }

    [Fact]
    public void ButtonsAndKeyboardSeekSendTheirCommands()
    {
        var sent = new List<string>();
        using (var form = new MiniPlayerForm((command, value) => sent.Add(command + " " + value)))
        {
            form.UpdateTrack("曲名", "歌手", null, 10000, 200000, true);
            foreach (MiniButton button in form.Controls.OfType<MiniButton>()) button.PerformClick();
            Assert.Equal(new[] { "previous 0", "play 0", "next 0", "restore 0", "close 0" }, sent);

            sent.Clear();
            MiniSeekBar seek = form.Controls.OfType<MiniSeekBar>().Single();
            Message key = Message.Create(seek.Handle, 0x100, (IntPtr)Keys.Right, IntPtr.Zero);
            seek.WindowTarget.OnMessage(ref key);
            Assert.Equal(new[] { "seek 15000" }, sent);
        }
    }

    [Fact]
    public void UpdateTrackSetsThePlayGlyphAndDurationAndUpdatePaletteReplacesOnlyAChangedPalette()
    {
        using (var form = new MiniPlayerForm((command, value) => { }))
        {
            MiniButton play = form.Controls.OfType<MiniButton>().Single(button => button.Command == "play");
            MiniSeekBar seek = form.Controls.OfType<MiniSeekBar>().Single();
            form.UpdateTrack("曲名", "歌手", null, 1000, 180000, true);
            Assert.Equal("pause", play.Glyph);
            Assert.Equal(180000, seek.Duration);
            form.UpdateTrack("曲名", "歌手", null, 1000, 90000, false);
            Assert.Equal("play", play.Glyph);
            Assert.Equal(90000, seek.Duration);

            form.UpdatePalette(Palette("#ff8800"));
            MiniColors colors = form.Colors;
            Assert.Equal(Color.FromArgb(255, 136, 0), colors.PlayFill);
            form.UpdatePalette(Palette("#ff8800"));
            Assert.Same(colors, form.Colors);
            form.UpdatePalette(Palette("#00aaff"));
            Assert.NotSame(colors, form.Colors);
            Assert.Equal(Color.FromArgb(0, 170, 255), form.Colors.PlayFill);
        }
    }
}

public sealed class DesktopCaptionFormTests
{
    static DesktopCaptionState Line()
    {
        return new DesktopCaptionState
        {
            identity = "track-1", key = "track-1@0", text = "东方幻想", startMs = 1000, endMs = 3000, positionMs = 1500, rate = 1, playing = true, interpolationMs = 400, word = true,
            words = new[] { new DesktopCaptionWord { text = "东方", startMs = 1000, durationMs = 500 }, new DesktopCaptionWord { text = "幻想乡", startMs = 1500, durationMs = 1500 } }
        };
    }

    [Fact]
    public void PositionAdvancesByRateOnlyWhilePlayingAndAtMostInterpolationAhead()
    {
        DesktopCaptionState state = Line();
        Assert.Equal(1700, DesktopCaptionForm.Position(state, 200));
        Assert.Equal(1900, DesktopCaptionForm.Position(state, 5000));
        state.rate = 2;
        Assert.Equal(1800, DesktopCaptionForm.Position(state, 150));
        state.playing = false;
        Assert.Equal(1500, DesktopCaptionForm.Position(state, 5000));
    }

    [Fact]
    public void ProgressFollowsWordsByTheirWidthOrElseTheLine()
    {
        DesktopCaptionState state = Line();
        Func<string, float> width = text => text.Length;
        Assert.Equal(0, DesktopCaptionForm.Progress(state, 900, width));
        Assert.Equal(0.2, DesktopCaptionForm.Progress(state, 1250, width), 6);
        Assert.Equal(0.4 + 0.6 / 3, DesktopCaptionForm.Progress(state, 2000, width), 6);
        Assert.Equal(1, DesktopCaptionForm.Progress(state, 4000, width));
        state.word = false;
        Assert.Equal(0.5, DesktopCaptionForm.Progress(state, 2000, width), 6);
        Assert.Equal(1, DesktopCaptionForm.Progress(state, 3500, width));
    }

    [Fact]
    public void AHeldFrameIsKeptOnlyForItsOwnTrack()
    {
        DesktopCaptionState state = Line();
        Assert.True(DesktopCaptionForm.Holds(state, "track-1"));
        Assert.True(DesktopCaptionForm.Holds(state, null));
        Assert.False(DesktopCaptionForm.Holds(state, "track-2"));
        Assert.False(DesktopCaptionForm.Holds(null, null));
    }
}
