/*
 * Carries the inputs for combining method files: the full names of the files to merge and the full
 * name of the output file. Both are non-null after construction.
 */
using System.Collections.Generic;

namespace Brimerel.Xcalibur.Service.Module.GatesheadMethod.Models
{
    public class CombineMethodsRequest
    {
        public CombineMethodsRequest()
        {
            OutputMethodFullFileName = string.Empty;
            CombineMethodFullFileNames = new List<string>();
        }

        public string OutputMethodFullFileName { get; set; }
        public List<string> CombineMethodFullFileNames { get; set; }
    }
}
