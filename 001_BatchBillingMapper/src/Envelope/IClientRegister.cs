namespace BatchBilling.Mapper.Envelope;

/// <summary>The register of homes, clients, agreements and billing lines, per provider.</summary>
public interface IClientRegister
{
    /// <summary>Where the register persists, worded for an operator.</summary>
    string Location { get; }
    RegisterSnapshot Snapshot(string providerId);
    void Save(Home home);
    void Save(RegisteredClient client);
    void Save(ServiceAgreement agreement);
    void Save(BillingLine line);
    bool RemoveHome(string providerId, string homeId);
    bool RemoveClient(string providerId, string clientId);
    bool RemoveAgreement(string providerId, string agreementId);
    bool RemoveLine(string providerId, string lineId);
    void Attach(AgreementDocument document);
    AgreementDocument? Document(string providerId, string agreementId);
    bool RemoveDocument(string providerId, string agreementId);
}
