// Stand-in for Vintage Story (not the game): one side's events; tick listeners run when the host loop ticks that side.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Vintagestory.Host;

public class EventAPI : IServerEventAPI
{
    private class Listener(Action<float> handler, int interval, long lastRun)
    {
        public readonly Action<float> Handler = handler;
        public readonly int Interval = interval;
        public long LastRun = lastRun;
    }

    private readonly Dictionary<long, Listener> listeners = new();
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private long nextListenerId = 1;

    public event GetWindSpeedDelegate OnGetWindSpeed;
    public event Action<IServerPlayer> PlayerJoin;

    public int ListenerCount => listeners.Count;

    public long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval)
    {
        listeners[nextListenerId] = new Listener(onGameTick, millisecondInterval, clock.ElapsedMilliseconds);
        return nextListenerId++;
    }

    public void UnregisterGameTickListener(long listenerId) => listeners.Remove(listenerId);

    /// <summary>Runs each listener whose interval has passed, with the seconds since its last run.</summary>
    public void TickListeners()
    {
        var now = clock.ElapsedMilliseconds;
        foreach (var (id, listener) in listeners.ToArray())
        {
            if (!listeners.ContainsKey(id) || now - listener.LastRun < listener.Interval) continue;
            var dt = (now - listener.LastRun) / 1000f;
            listener.LastRun = now;
            listener.Handler(dt);
        }
    }

    public Vec3d GetWindSpeed(Vec3d pos, Vec3d baseWind)
    {
        OnGetWindSpeed?.Invoke(pos, ref baseWind);
        return baseWind;
    }

    public void TriggerPlayerJoin(IServerPlayer player) => PlayerJoin?.Invoke(player);
}
