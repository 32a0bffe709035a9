/*
 * Declares operations to split and combine instrument methods, optionally overwriting, read a
 * method file's info, pick and validate default methods, and build a method tree from user
 * selections; LastErrorMessage exposes an error text.
 */
using Brimerel.Xcalibur.Service.Module.GatesheadMethod.Models;

namespace Brimerel.Xcalibur.Service.Module.GatesheadMethod
{
    using Common.Models.GatesheadConfiguration;

    public interface IInstrumentMethodProvider
    {
        string LastErrorMessage { get; }
        bool SplitMethod(SplitMethodRequest splitRequest, bool overwrite = false);
        bool CombineMethods(CombineMethodsRequest combineRequest, bool overwrite = false);
        
        MethodFileInfo GetMethodFileInfo(string fullFileName, bool includeMethodTextData = false);

        DefaultMethodResponse GetDefaultMethodForMethodTreeResponse(DefaultMethodSelection userSelections);
        DefaultMethodValidationResponse ValidateDefaultMethod(string[] defaultInstrumentMethods);
        MethodTreeResponse GetMethodTree(ModeSelection userSelections);
    }
}
