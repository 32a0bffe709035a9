/*
 * Carries the inputs for splitting a method file: the input file's full name and one item per
 * split output. Both are non-null after construction.
 */
using System.Collections.Generic;

namespace Brimerel.Xcalibur.Service.Module.GatesheadMethod.Models
{
    public class SplitMethodRequest
    {
        public SplitMethodRequest()
        {
            InputMethodFullFileName = string.Empty;
            SplitMethods = new List<SplitMethodItem>();
        }

        public string InputMethodFullFileName { get; set; }
        public List<SplitMethodItem> SplitMethods { get; set; }
    }
}
