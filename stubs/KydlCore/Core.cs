// Stand-in for KydlCore's Core contracts: the feature and clock interfaces that mods implement.
namespace KydlCore.Core
{
    /// <summary>A part of a mod that its installer starts and stops.</summary>
    public interface IFeature
    {
        string Id { get; }
        bool IsEnabled();
        bool Start();
        bool Stop();
    }

    /// <summary>Seconds since the game started.</summary>
    public interface IClock
    {
        float Now { get; }
    }
}
