namespace RemoteDesktop.Core.Settings;

/// <summary>Keeps the settings between runs; <see cref="LoadOrCreate"/> makes and saves fresh ones when none are stored.</summary>
public interface IAppSettingsStore
{
    AppSettings LoadOrCreate();
    void Save(AppSettings settings);
}
