namespace BatchBilling.Mapper.Envelope;

/// <summary>Each client's agreement (units and term) per provider.</summary>
public interface IClientAgreementStore
{
    /// <summary>Where the agreements persist, worded for an operator.</summary>
    string Location { get; }
    /// <summary>The provider's agreements by client id.</summary>
    IReadOnlyDictionary<string, ClientAgreement> For(string providerId);
    void Save(ClientAgreement agreement);
    bool Remove(string providerId, string clientId);
}
