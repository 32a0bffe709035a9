/*
 * Declares saving and deleting template method metadata in a method config file, computing a
 * file's CRC-32, and reading config options.
 */
namespace Brimerel.Xcalibur.Service.Module.GatesheadMethod
{
	using Brimerel.Xcalibur.Service.Module.GatesheadMethod.Models;

	public interface IMethodConfigurationProvider
    {
        bool Delete(string methodNameNoExt, string methodConfigFullName);

        bool Save(TemplateMethodMetadata metadata, string methodConfigFullName, bool copyTemplateMethodToMethodConfigFolder, bool overwrite);
        uint CalculateCrc32(string fullFileName);

        MethodConfigOpts GetMethodConfigOpts();
    }
}
