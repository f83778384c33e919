/*
 * Lets a web service response record an error's source, number, description and name.
 */
namespace BravoTro.MigrationAssistant.Common.Interfaces
{
    public interface IWebServiceResponse
    {
        void SetError(string source, int number, string description, string name);
    }
}
