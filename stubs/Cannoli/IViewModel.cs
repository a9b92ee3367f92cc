// Stand-in for the Cannoli framework's view-model contract (the library is not available here; this is not it).
// The view bases call Load when their view is loaded and UnLoad when it goes away.
namespace Cannoli.v5_0.Interfaces
{
    public interface IViewModel
    {
        void Load();

        void UnLoad();
    }
}
