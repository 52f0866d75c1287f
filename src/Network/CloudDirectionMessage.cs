/*
 * Carries the cloud direction state and a sync setting as a protobuf message; the member numbers 1
 * to 6 identify each property when serialized, so they must stay fixed.
 */
using System;
using ProtoBuf;
using Vintagestory.API.MathTools;

namespace PelagusWinds.Network;

[ProtoContract]
public class CloudDirectionMessage : IDirectionMessage
{
    [ProtoMember(1)] public bool isChanging { get; set; }
    [ProtoMember(2)] public TimeSpan changeDuration { get; set; }
    [ProtoMember(3)] public Vec2f currentDirection { get; set; }
    [ProtoMember(4)] public Vec2f oldDirection { get; set; }
    [ProtoMember(5)] public Vec2f targetDirection { get; set; }
    [ProtoMember(6)] public int syncType { get; set; }
}
