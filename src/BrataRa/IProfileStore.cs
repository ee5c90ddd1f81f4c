/*
 * Contract for loading and saving a whole Profile, implemented by ProfileStore.
 */
using System.Text.Json;

namespace BrataRa
{
    public interface IProfileStore
    {
        Profile Load();
        void Save(Profile profile);
    }
}
