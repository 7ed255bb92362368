using System;
using System.Linq;
using BatchBilling.Mapper.Envelope;

namespace BatchBilling.App.Session
{
    // The explicit save seam. It binds one session to one register, so it can ask the
    // register for its snapshot on its own. Saves of agreements and lines, and removals
    // of agreements and lines, also write the agreement in force today through to the
    // legacy agreement store.
    //
    // One class per responsibility: this is persistence, not carving.

    public sealed class ClientRegisterService
    {
        private readonly IClientRegister _register;
        private readonly IClientAgreementStore _agreements;

        public ClientRegisterService(IClientRegister register, IClientAgreementStore agreements)
        {
            _register = register;
            _agreements = agreements;
        }

        /// <summary>The register's location as the register reports it.</summary>
        public string Location => _register.Location;

        public RegisterSnapshot Snapshot(string providerId) => _register.Snapshot(providerId);

        public void Save(Home home) => _register.Save(home);
        public void Save(RegisteredClient client) => _register.Save(client);

        /// <summary>
        /// Writes the agreement, then writes the bridge. If no version is in force today, the
        /// bridge is left as it is.
        /// </summary>
        public void Save(ServiceAgreement agreement, DateOnly today)
        {
            _register.Save(agreement);
            WriteThrough(agreement.ProviderId, agreement.ClientId, today);
        }

        /// <summary>Writes the owned rate, then writes the bridge for the agreement it serves.</summary>
        public void Save(BillingLine line, DateOnly today)
        {
            _register.Save(line);
            // A fresh snapshot is read after the save so the in-force computation sees the new
            // line's rate.
            var snapshot = _register.Snapshot(line.ProviderId);
            var agreement = snapshot.Agreements.FirstOrDefault(a => a.AgreementId == line.AgreementId);
            // A line whose agreement is not in the snapshot writes nothing through.
            if (agreement is not null)
            {
                WriteThrough(line.ProviderId, agreement.ClientId, today, snapshot);
            }
        }

        public bool RemoveHome(string providerId, string homeId) => _register.RemoveHome(providerId, homeId);

        public bool RemoveClient(string providerId, string clientId)
        {
            // The client's register removal stands even if the store removal throws; that failure
            // is swallowed and the register's result is returned.
            var removed = _register.RemoveClient(providerId, clientId);
            try { _agreements.Remove(providerId, clientId); } catch (Exception) { /* additive bookkeeping */ }
            return removed;
        }

        public bool RemoveAgreement(string providerId, string agreementId, string clientId, DateOnly today)
        {
            var removed = _register.RemoveAgreement(providerId, agreementId);
            // Runs whether or not anything was removed, so the store follows whichever version is
            // now in force; if none is, the store row stays as it was.
            WriteThrough(providerId, clientId, today);
            return removed;
        }

        public bool RemoveLine(string providerId, string lineId, string clientId, DateOnly today)
        {
            var removed = _register.RemoveLine(providerId, lineId);
            WriteThrough(providerId, clientId, today);
            return removed;
        }

        public void Attach(AgreementDocument document) => _register.Attach(document);
        public AgreementDocument? Document(string providerId, string agreementId) => _register.Document(providerId, agreementId);
        public bool RemoveDocument(string providerId, string agreementId) => _register.RemoveDocument(providerId, agreementId);

        /// <summary>
        /// Computes today's in-force agreement for the client and writes it through to the
        /// agreement store. Returns null on success, or a readable reason -- because the
        /// register write that preceded this already succeeded, and the user should know
        /// WHICH half failed rather than be told "the save failed" about both.
        /// <para/>
        /// The snapshot may be passed in: <see cref="Save(BillingLine, DateOnly)"/> already
        /// holds it, and a second read would be a second round trip.
        /// </summary>
        public string? WriteThrough(string providerId, string clientId, DateOnly today, RegisterSnapshot? snapshot = null)
        {
            // Any failure here, including the snapshot read, comes back as the exception's message
            // instead of throwing, since the register write before it has already gone through.
            try
            {
                var snap = snapshot ?? _register.Snapshot(providerId);
                var inForce = snap.InForce(clientId, today);
                if (inForce is null)
                {
                    return null;
                }

                // Clients with no existing row get zero contract units.
                var existing = _agreements.For(providerId).GetValueOrDefault(clientId);
                // ContractUnits belongs to the store's row and the agreement does not carry
                // it; keep the row's own figure rather than invent one.
                var bridge = inForce.ToClientAgreement(snap.UnitsPerDayFor(inForce.AgreementId), existing?.ContractUnits ?? 0);
                // Only reached when some version is in force; a client with none keeps whatever
                // row the store already holds.
                _agreements.Save(bridge);
                return null;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
    }
}
