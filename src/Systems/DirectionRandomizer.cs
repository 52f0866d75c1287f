/*
 * Keeps a 2D direction that holds still for a random time, then turns smoothly to a new random
 * direction over another random time. The server ticks every 100 ms, picks new targets and
 * durations, and broadcasts the state. Clients copy that state into their own fields and run the
 * same tick loop, so both sides interpolate between the same old and target vectors. Subclasses
 * supply the timing ranges, whether a change may start, the message type and how it is registered.
 */
using System;
using System.Numerics;
using PelagusWinds.Network;
using PelagusWinds.Patches;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace PelagusWinds.Systems;

public abstract class DirectionRandomizer<TMessage> where TMessage : IDirectionMessage, new()
{
    protected ICoreServerAPI serverApi;
    protected ICoreClientAPI clientApi;
    protected IServerNetworkChannel serverChannel;
    protected IClientNetworkChannel clientChannel;
    
    /// <summary>
    /// Start of the current stable or changing phase; OnGameTick compares wall-clock time since
    /// then against the active phase's duration.
    /// </summary>
    protected DateTime lastChangeTime = DateTime.Now;
    protected Vec2f currentDirection = new(1f, 0f);
    protected Vec2f oldDirection = new(0f, 0f);
    protected Vec2f targetDirection = new(0f, 0f);
    protected Random random;
    protected TimeSpan changeDuration;
    protected TimeSpan stableDuration;
    protected bool isChanging;
    protected long clientEventListener;

    public Vec2f CurrentDirection => currentDirection;

    protected abstract (int, int, int, int) GetTimingConfig();
    protected virtual Vec2f GetInitialDirection() => GenerateRandomDirection();
    protected abstract bool ShouldUpdate();
    protected abstract TMessage CreateMessage();
    protected abstract void RegisterMessageHandlers(IServerNetworkChannel serverChannel, IClientNetworkChannel clientChannel);
    public abstract void SendToPlayer(IServerPlayer player);

    public virtual void Start(ICoreAPI api)
    {
        random = new Random();
        var initial = GetInitialDirection();
        currentDirection.X = initial.X;
        currentDirection.Y = initial.Y;
    }

    public virtual void StartServerSide(ICoreServerAPI api, IServerNetworkChannel channel)
    {
        serverApi = api;
        serverChannel = channel;
        RegisterMessageHandlers(channel, null);
        api.Event.RegisterGameTickListener(OnGameTick, 100);
        // Picks the first target and durations now, so stableDuration is set before the first tick
        // compares against it.
        UpdateDirection();
    }

    public virtual void StartClientSide(ICoreClientAPI api, IClientNetworkChannel channel)
    {
        clientApi = api;
        clientChannel = channel;
        RegisterMessageHandlers(null, channel);
    }

    protected virtual void OnGameTick(float dt)
    {
        var currentTime = DateTime.Now;
        var elapsedTime = currentTime - lastChangeTime;

        if (isChanging)
        {
            if (elapsedTime >= changeDuration)
            {
                isChanging = false;
                lastChangeTime = currentTime;
                // When a change finishes on a client, the tick listener added by OnMessageReceived
                // is removed until the next message registers it again.
                if (clientApi is { } && clientEventListener != 0)
                {
                    clientApi.Event.UnregisterGameTickListener(clientEventListener);
                    clientEventListener = 0;
                }
            }
            else
            {
                InterpolateDirection(elapsedTime);
            }
        }
        else if (serverApi is { } && elapsedTime >= stableDuration && ShouldUpdate())
        {
            isChanging = true;
            UpdateDirection();
            BroadcastUpdate();
            lastChangeTime = currentTime;
        }
    }

    protected virtual void InterpolateDirection(TimeSpan elapsed)
    {
        // t runs from 0 at the start of the change towards 1 at its end. The directions are packed
        // as quaternions with X and Z as the horizontal axes, and the result's X and Z are
        // renormalized. For old (1,0) and target (0,1) at t = 0.5, both components come out equal,
        // giving about (0.707, 0.707).
        float t = (float)(elapsed.TotalMilliseconds / changeDuration.TotalMilliseconds);
        var q1 = new Quaternion(oldDirection.X, 0, oldDirection.Y, 1);
        var q2 = new Quaternion(targetDirection.X, 0, targetDirection.Y, 1);
        var result = Quaternion.Slerp(q1, q2, t);
        var normalized = new Vec3d(result.X, 0, result.Z).Normalize();
        currentDirection.X = (float)normalized.X;
        currentDirection.Y = (float)normalized.Z;
    }

    protected virtual void UpdateDirection()
    {
        // The current direction, possibly mid-turn, becomes the start of the next turn, so
        // consecutive changes join without a jump.
        var newTarget = GenerateRandomDirection();
        targetDirection.X = newTarget.X;
        targetDirection.Y = newTarget.Y;
        oldDirection.X = currentDirection.X;
        oldDirection.Y = currentDirection.Y;
        
        var (minStable, maxStable, minChange, maxChange) = GetTimingConfig();
        // Random.Next excludes its upper bound, so with min 10 and max 20 the durations are 10 to
        // 19 whole seconds.
        changeDuration = TimeSpan.FromSeconds(random.Next(minChange, maxChange));
        stableDuration = TimeSpan.FromSeconds(random.Next(minStable, maxStable));
    }

    protected virtual Vec2f GenerateRandomDirection()
    {
        // Samples a point in the square from -100 to 100 on each axis and scales it to unit
        // length.
        var dir = new Vec2d(random.NextDouble() * 200 - 100, random.NextDouble() * 200 - 100).Normalize();
        return new Vec2f((float)dir.X, (float)dir.Y);
    }

    protected virtual void BroadcastUpdate()
    {
        serverChannel?.BroadcastPacket(CreateMessage());
    }

    protected virtual void OnMessageReceived(TMessage message)
    {
        // Restarting the local clock when the phase flips makes the client's interpolation time
        // from the message's arrival.
        if (isChanging != message.isChanging)
            lastChangeTime = DateTime.Now;

        isChanging = message.isChanging;
        changeDuration = message.changeDuration;
        currentDirection = message.currentDirection;
        oldDirection = message.oldDirection;
        targetDirection = message.targetDirection;

        if (clientEventListener == 0 && clientApi is { })
            clientEventListener = clientApi.Event.RegisterGameTickListener(OnGameTick, 100);
    }

    protected TMessage PopulateBaseMessage(TMessage message)
    {
        message.isChanging = isChanging;
        message.changeDuration = changeDuration;
        message.currentDirection = currentDirection;
        message.oldDirection = oldDirection;
        message.targetDirection = targetDirection;
        return message;
    }
}
