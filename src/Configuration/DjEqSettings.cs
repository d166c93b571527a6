namespace Elnotia.Configuration;

/// <summary>
/// The DJ mixer's saved state (gains in dB, pans and balance -1..1), copied to and from the mixer's
/// live EQ by the Dashboard.
/// </summary>
public class DjEqSettings
{
    public string ActivePreset { get; set; } = "Flat / Bypass";
    public float MusicTrimDb { get; set; }
    public float MusicPan { get; set; }
    public float MusicStereoWidth { get; set; } = 1.0f;
    public bool MusicMuted { get; set; }
    public float MicGainDb { get; set; }
    public float MicPan { get; set; }
    public bool MicLowCut { get; set; }
    public float LowGainDb { get; set; }
    public float MidGainDb { get; set; }
    public float HighGainDb { get; set; }
    public bool LowKill { get; set; }
    public bool MidKill { get; set; }
    public bool HighKill { get; set; }
    public float ColorFilterKnob { get; set; }
    public bool Is10BandMode { get; set; }
    public float[] Bands10Db { get; set; } = new float[10];
    public float MasterGainDb { get; set; }
    public float MasterBalance { get; set; }
    public bool SoftLimiterEnabled { get; set; } = true;
    public bool EqBypass { get; set; }
}
