/*
 * Declares four body statuses, each holding plain float fields and registered through
 * StatusOptions under its own key, with saving enabled and client authority set.
 */
using CUCoreLib.Data;

namespace NewDescents;

/// <summary>
/// Body statuses of the Visceral Crater, each saved and client-authoritative.
/// </summary>
[StatusOptions(Key = "net.valnora.newdescents.visceraeDigestion", SaveEnabled = true, ClientAuthoritative = true)]
public sealed class VisceraeDigestionStatus : BodyStatus
{
    public float Exposure;
    /// <summary>
    /// Unlike the other fields, which start at zero, this one starts at -1000, so a new status
    /// holds a time far below zero until something sets it.
    /// </summary>
    public float LastTouch = -1000f;
}

[StatusOptions(Key = "net.valnora.newdescents.visceraeParasite", SaveEnabled = true, ClientAuthoritative = true)]
public sealed class VisceraeParasiteStatus : BodyStatus
{
    public float Amount;
}

[StatusOptions(Key = "net.valnora.newdescents.visceraeAssimilation", SaveEnabled = true, ClientAuthoritative = true)]
public sealed class VisceraeAssimilationStatus : BodyStatus
{
    public float Progress;
}

[StatusOptions(Key = "net.valnora.newdescents.visceraeIchorBurn", SaveEnabled = true, ClientAuthoritative = true)]
public sealed class VisceraeIchorBurnStatus : BodyStatus
{
    public float Exposure;
}
