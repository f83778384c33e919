/*
 * Contract for disposable objects that record a web service request together with its response.
 */
using System;

namespace BravoTro.MigrationAssistant.Common.Interfaces
{
    public interface IWebServiceAuditor<TRequestBase, TResponse> : IDisposable
    {
        void CaptureRequestAndResponseData(TRequestBase request, TResponse response);
    }
}
