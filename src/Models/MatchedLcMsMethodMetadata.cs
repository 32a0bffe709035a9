/*
 * Pairs an LC metadata entry and an MS metadata entry, each with a version, under one duration.
 */
using System;

namespace Brimerel.Xcalibur.Service.Module.GatesheadMethod.Models;

/// <summary>
/// This is a struct, so a member of LcMethodMetadata cannot be set through the property; copy the
/// value, change the copy and assign it back.
/// </summary>
public struct MethodMetadataInfo
{
    public Version Version { get; set; }
    public TemplateMethodMetadata MethodMetadata { get; set; }
}

public class MatchedLcMsMethodMetadata
{
    public double Duration { get; set; }
    public MethodMetadataInfo LcMethodMetadata { get; set; }
    public MethodMetadataInfo MsMethodMetadata { get; set; }
}
