namespace PelagusWinds.Config;

/// <summary>The contents of pelagus_winds.json; every time is in whole seconds.</summary>
public class PelagusWindsConfig
{
    public TimingConfig Wind { get; set; } = new();
    public CloudsConfig Clouds { get; set; } = new();
}

public class TimingConfig
{
    public int StableTimeMin { get; set; } = 180;
    public int StableTimeMax { get; set; } = 600;
    public int ChangeTimeMin { get; set; } = 60;
    public int ChangeTimeMax { get; set; } = 180;
}

public class CloudsConfig : TimingConfig
{
    /// <summary>0: clouds go east, 1: clouds follow the wind, 2: clouds get their own random direction.</summary>
    public int SyncType { get; set; } = 2;
}
