/*
 * Declares per-provider storage for rate models: all of a provider's models, those for one client,
 * lookup by model id, saving and removal.
 */
using BatchBilling.Mapper.Model;

namespace BatchBilling.Mapper.Envelope;

/// <summary>Saved rate models, per provider.</summary>
public interface IRateModelStore
{
    IReadOnlyList<RateModel> All(string providerId);
    IReadOnlyList<RateModel> For(string providerId, string clientId);
    RateModel? Find(string providerId, string modelId);
    void Save(RateModel model);
    bool Remove(string providerId, string modelId);
}
