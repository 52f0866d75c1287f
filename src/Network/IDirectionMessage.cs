/*
 * Shape shared by direction messages: whether a change runs, its duration, and the old, current
 * and target directions.
 */
using System;
using Vintagestory.API.MathTools;

namespace PelagusWinds.Network;

public interface IDirectionMessage
{
    bool isChanging { get; set; }
    TimeSpan changeDuration { get; set; }
    Vec2f currentDirection { get; set; }
    Vec2f oldDirection { get; set; }
    Vec2f targetDirection { get; set; }
}
