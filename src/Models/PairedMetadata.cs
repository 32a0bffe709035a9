/*
 * Pairs versioned MS and LC template metadata with a duration. The tuple elements are unnamed, so
 * they are read as Item1 for the version and Item2 for the metadata.
 */
using System;

namespace Brimerel.Xcalibur.Service.Module.GatesheadMethod.Models
{
    public class PairedMetadata
    {
        public double Duration { get; set; }
        public (Version, TemplateMethodMetadata) MsMethodMetadata { get; set; }
        public (Version, TemplateMethodMetadata) LcMethodMetadata { get; set; }
    }
}
