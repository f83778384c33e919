/*
 * Declares the contract for fetching a Configuration, optionally scoped to one user.
 */
using Domain.Model;

namespace Domain {
    public interface IConfigurationRepository {
        Configuration GetConfig(string user = null);
    }
}
