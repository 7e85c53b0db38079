/*
 * Builds synthetic WAV files in the run's Sfx folder and checks how the mod's sound slots use
 * them. It covers fallback clips, custom replacements, format decoding, reload on change, slot
 * fallback, the SFX toggle, volume and mixer routing. Wav produces the file bytes and Put writes
 * them with a chosen timestamp. Each test then reads the logged SOUND lines, which carry frames,
 * channels, rate, mixer, volume, pitch and, for custom files, the first and last sample values.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace ErenTitanShifter.Tests;

public class SoundTests
{
    /// <summary>A RIFF/WAVE file of one value repeated: PCM (format 1) or IEEE float (format 3).</summary>
    private static byte[] Wav(short format, short bits, short channels, int rate, int frames, double value, bool oddChunk = false)
    {
        // Samples go into their own stream first so the data chunk length is known before the
        // header is written. Every sample holds the same value, and frames × channels of them are
        // written.
        var data = new MemoryStream();
        var d = new BinaryWriter(data);
        for (int i = 0; i < frames * channels; i++)
        {
            switch (bits)
            {
                // 8-bit PCM is unsigned and centred on 128. A value of 0.5 gives 128 + 63.5, which
                // the cast truncates to 191, and the expected first=0.4922 equals 63/128 rounded.
                case 8: d.Write((byte)(128 + value * 127)); break;
                case 16: d.Write((short)(value * 32767)); break;
                // 24-bit samples are three little-endian bytes of the value scaled to 8388607, the
                // largest signed 24-bit value; 0.5 gives 4194303.
                case 24: int v = (int)(value * 8388607); d.Write((byte)v); d.Write((byte)(v >> 8)); d.Write((byte)(v >> 16)); break;
                // 32-bit samples end up here: format 3 writes a float, and any other format writes
                // a full-range int.
                default: if (format == 3) d.Write((float)value); else d.Write((int)(value * int.MaxValue)); break;
            }
        }
        var file = new MemoryStream();
        var f = new BinaryWriter(file);
        f.Write(Encoding.ASCII.GetBytes("RIFF"));
        // The RIFF size is left as 0 here and patched at the end, once the total length is known.
        f.Write(0);
        f.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
        f.Write(16);
        f.Write(format);
        f.Write(channels);
        f.Write(rate);
        // Byte rate is rate × channels × bits / 8, so 8000 Hz mono 16-bit gives 16000. Block align
        // on the next line is channels × bits / 8.
        f.Write(rate * channels * bits / 8);
        f.Write((short)(channels * bits / 8));
        f.Write(bits);
        // The LIST chunk declares 3 bytes but four follow, because RIFF pads an odd-sized chunk to
        // an even length. A reader must skip the pad byte to reach the data chunk.
        if (oddChunk)
        {
            f.Write(Encoding.ASCII.GetBytes("LIST"));
            f.Write(3);
            f.Write(new byte[] { 1, 2, 3, 0 });
        }
        f.Write(Encoding.ASCII.GetBytes("data"));
        f.Write((int)data.Length);
        f.Write(data.ToArray());
        // Seeks back to the RIFF size field and writes the total length minus 8, which excludes
        // the RIFF tag and the size field itself.
        f.Seek(4, SeekOrigin.Begin);
        f.Write((int)file.Length - 8);
        return file.ToArray();
    }

    /// <summary>
    /// Writes the file and sets its last-write time minutesLater minutes ahead of now, so each
    /// rewrite in a test carries a newer timestamp than the one before.
    /// </summary>
    private static void Put(string folder, string name, byte[] bytes, int minutesLater = 0)
    {
        string path = Path.Combine(folder, name);
        File.WriteAllBytes(path, bytes);
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(minutesLater));
    }

    [Fact]
    public void Test_Current_SFX_plays_the_fallback_clips_in_order_on_their_mixers()
    {
        // The STATUS lines mark elapsed time. Charge must land between 0.2 s and 0.25 s after
        // Bite, and Blast and Steam between 0.65 s and 0.75 s.
        var run = ExampleRun.Of("menu Test Current SFX", "wait 0.2", "status", "wait 0.05", "status", "wait 0.4", "status", "wait 0.1", "status");

        run.InOrder(
            "SOUND ETS_Bite_v4 frames=13231 channels=1 rate=44100 mixer=HardInteraction volume=0.7 pitch=1",
            "STATUS",
            "SOUND ETS_Charge_v4 frames=41895 channels=1 rate=44100 mixer=HardInteraction volume=0.7 pitch=1",
            "STATUS", "STATUS",
            "SOUND ETS_Blast_v4 frames=72765 channels=1 rate=44100 mixer=Impact volume=0.65 pitch=1",
            "SOUND ETS_Steam_v4 frames=103635 channels=1 rate=44100 mixer=Ambience volume=0.45 pitch=1",
            "STATUS");
    }

    [Fact]
    public void A_custom_WAV_replaces_its_slot_with_its_tail_faded_to_silence()
    {
        var run = new ExampleRun();
        // One second of 8000 Hz mono 16-bit at half scale, so first=0.5 is the untouched start and
        // last=0 is the faded end.
        Put(run.Sfx, "bite.wav", Wav(1, 16, 1, 8000, 8000, 0.5));
        // Both plays must log the same clip ending at 0, even though the tail fade setting is set
        // to 0 between them.
        run.Run("menu Test Current SFX", "wait 0.1", "menu VFX & SFX/WAV Tail Fade (s) = 0", "menu Test Current SFX", "wait 1");

        run.Contains("Loaded custom SFX: " + Path.Combine(run.Sfx, "bite.wav"));
        run.InOrder("SOUND ErenTitanShifter_Custom_bite frames=8000 channels=1 rate=8000 mixer=HardInteraction volume=0.7 pitch=1 first=0.5 last=0",
            "SOUND ErenTitanShifter_Custom_bite frames=8000 channels=1 rate=8000 mixer=HardInteraction volume=0.7 pitch=1 first=0.5 last=0");
    }

    [Fact]
    public void Eight_24_and_32_bit_PCM_float_stereo_and_odd_chunks_decode()
    {
        // One file per slot covers 8-, 24- and 32-bit PCM and 32-bit stereo float with the padded
        // LIST chunk. Each must decode to its written value.
        var run = new ExampleRun();
        Put(run.Sfx, "bite.wav", Wav(1, 8, 1, 8000, 4000, 0.5));
        Put(run.Sfx, "charge.wav", Wav(1, 24, 1, 22050, 4000, 0.5));
        Put(run.Sfx, "blast.wav", Wav(1, 32, 1, 16000, 4000, 0.5));
        Put(run.Sfx, "steam.wav", Wav(3, 32, 2, 48000, 4000, 0.25, oddChunk: true));
        run.Run("menu Test Current SFX", "wait 1");

        run.Contains(
            "SOUND ErenTitanShifter_Custom_bite frames=4000 channels=1 rate=8000 mixer=HardInteraction volume=0.7 pitch=1 first=0.4922 last=0",
            "SOUND ErenTitanShifter_Custom_charge frames=4000 channels=1 rate=22050 mixer=HardInteraction volume=0.7 pitch=1 first=0.5 last=0",
            "SOUND ErenTitanShifter_Custom_blast frames=4000 channels=1 rate=16000 mixer=Impact volume=0.65 pitch=1 first=0.5 last=0",
            "SOUND ErenTitanShifter_Custom_steam frames=4000 channels=2 rate=48000 mixer=Ambience volume=0.45 pitch=1 first=0.25 last=0");
        run.Lacks("could not be decoded");
    }

    [Fact]
    public void Changed_files_reload_broken_ones_warn_once_and_deleted_ones_fall_back()
    {
        // Start and End wrap one session: Do runs commands and returns output that the asserts
        // search, and the Counts after End cover the whole session.
        var run = new ExampleRun().Start();
        string[] play = { "menu Test Current SFX", "wait 0.1" };
        Put(run.Sfx, "bite.wav", Wav(1, 16, 1, 8000, 800, 0.5));
        Assert.Contains("ErenTitanShifter_Custom_bite frames=800 channels=1 rate=8000 mixer=HardInteraction volume=0.7 pitch=1 first=0.5", run.Do(play));
        // The second play of an unchanged file logs the same 800 frames, and the final count of
        // three loads shows it was not loaded again.
        Assert.Contains("ErenTitanShifter_Custom_bite frames=800", run.Do(play));
        Put(run.Sfx, "bite.wav", Wav(1, 16, 1, 8000, 1600, 0.25), minutesLater: 1);
        Assert.Contains("ErenTitanShifter_Custom_bite frames=1600 channels=1 rate=8000 mixer=HardInteraction volume=0.7 pitch=1 first=0.25", run.Do(play));
        // A file that is not a WAV falls back to the built-in clip on both plays, while the decode
        // warning is counted only once at the end.
        Put(run.Sfx, "bite.wav", Encoding.ASCII.GetBytes("not a wav"), minutesLater: 2);
        Assert.Contains("SOUND ETS_Bite_v4", run.Do(play));
        Assert.Contains("SOUND ETS_Bite_v4", run.Do(play));
        Put(run.Sfx, "bite.wav", Wav(1, 16, 1, 8000, 400, 0.5), minutesLater: 3);
        Assert.Contains("ErenTitanShifter_Custom_bite frames=400", run.Do(play));
        File.Delete(Path.Combine(run.Sfx, "bite.wav"));
        Assert.Contains("SOUND ETS_Bite_v4", run.Do(play));
        run.End();

        // The three loads are the 800, 1600 and 400 frame files; the repeat play and the broken
        // file add none.
        Assert.Equal(3, run.Count("Loaded custom SFX"));
        Assert.Equal(1, run.Count("could not be decoded. Falling back to procedural audio."));
    }

    [Fact]
    public void Dedicated_slots_fall_back_to_their_base_slot()
    {
        var run = new ExampleRun().Start();
        // The tease slot prefers shift_tease.wav over tease.wav, and tease.wav over the built-in
        // clip, while volume 0.35 stays the same whichever source plays.
        Assert.Contains("SOUND ETS_Tease_v4 frames=15877 channels=1 rate=44100 mixer=HardInteraction volume=0.35", run.Do("menu Damage & Pressure/Test Shift Tease"));
        Put(run.Sfx, "tease.wav", Wav(1, 16, 1, 8000, 800, 0.5));
        Assert.Contains("SOUND ErenTitanShifter_Custom_tease frames=800 channels=1 rate=8000 mixer=HardInteraction volume=0.35", run.Do("menu Damage & Pressure/Test Shift Tease"));
        Put(run.Sfx, "shift_tease.wav", Wav(1, 16, 1, 8000, 900, 0.5));
        Assert.Contains("SOUND ErenTitanShifter_Custom_shift_tease frames=900 channels=1 rate=8000 mixer=HardInteraction volume=0.35", run.Do("menu Damage & Pressure/Test Shift Tease"));

        // Long transform plays the Charge clip at volume 0.86 and pitch 0.94 until
        // long_transform.wav exists.
        Assert.Contains("SOUND ETS_Charge_v4 frames=41895 channels=1 rate=44100 mixer=HardInteraction volume=0.86 pitch=0.94", run.Do("menu Damage & Pressure/Test Long Transform FX"));
        Put(run.Sfx, "long_transform.wav", Wav(1, 16, 1, 8000, 700, 0.5));
        Assert.Contains("SOUND ErenTitanShifter_Custom_long_transform frames=700 channels=1 rate=8000 mixer=HardInteraction volume=0.86 pitch=0.94", run.Do("menu Damage & Pressure/Test Long Transform FX"));
        run.End();
    }

    [Fact]
    public void SFX_toggle_silences_and_skips_files_and_the_volume_setting_scales_up_to_one()
    {
        var off = new ExampleRun();
        // The broken file is in place before sounds are turned off, and Lacks then shows it is
        // neither played nor decoded.
        Put(off.Sfx, "bite.wav", Encoding.ASCII.GetBytes("not a wav"));
        off.Run("menu VFX & SFX/SFX Enabled = false", "menu Test Current SFX", "wait 1", "menu Damage & Pressure/Test Shift Tease", "wait 0.5");
        off.Lacks("SOUND", "could not be decoded");

        // Volume 2 doubles each base volume and caps it at 1: 0.7 and 0.65 become 1, and steam's
        // 0.45 becomes 0.9. The trailing space makes each match exact, so "volume=1 " cannot match
        // a longer number.
        var loud = ExampleRun.Of("menu VFX & SFX/SFX Volume = 2", "menu Test Current SFX", "wait 1");
        loud.Contains("ETS_Bite_v4 frames=13231 channels=1 rate=44100 mixer=HardInteraction volume=1 ", "ETS_Charge_v4 frames=41895 channels=1 rate=44100 mixer=HardInteraction volume=1 ",
            "ETS_Blast_v4 frames=72765 channels=1 rate=44100 mixer=Impact volume=1 ", "ETS_Steam_v4 frames=103635 channels=1 rate=44100 mixer=Ambience volume=0.9 ");
    }

    [Fact]
    public void Each_slot_plays_on_its_mixer_through_a_shift_and_unshift()
    {
        // Shifting through the Titan script and unshifting with Y in the same run makes all six
        // clips play, so each one can be looked up.
        var run = ExampleRun.Of(ExampleRun.Script(ExampleRun.Titan, new[] { "menu Debug/Keyboard Debug Keys = true", "key Y", "wait 2" }));

        // Takes the first SOUND line for the clip and returns the text after "mixer=" in its mixer
        // word.
        string Mixer(string clip) => run.Line("SOUND " + clip).Split(' ').First(w => w.StartsWith("mixer=")).Substring(6);
        Assert.Equal("HardInteraction", Mixer("ETS_Bite_v4"));
        Assert.Equal("HardInteraction", Mixer("ETS_Charge_v4"));
        Assert.Equal("Impact", Mixer("ETS_Blast_v4"));
        Assert.Equal("Ambience", Mixer("ETS_Steam_v4"));
        Assert.Equal("NPCVocals", Mixer("ETS_Roar_v4"));
        Assert.Equal("Impact", Mixer("ETS_Unshift_v4"));
    }
}
