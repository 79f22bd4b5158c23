namespace DRAVILIN.WebService
{
    using System.ServiceModel;
    using DTO.NAI;

    /// <summary>
    /// Medscheme's endpoint: its answer to an authorisation request
    /// </summary>
    [ServiceContract]
    public interface IAuthorizationRequest
    {
        [OperationContract]
        [XmlSerializerFormat]
        ResponseMessage RequestAuthorization(AuthorisationRequest authorisationRequest);
    }
}
