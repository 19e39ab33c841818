using UnityEngine;
using UnityEngine.Rendering;

namespace Bellero.Warden;

/// Places a Warden model part on its object at start, using the part's fit.
internal class ModelPlacer : MonoBehaviour
{
    public string Key;
    private void Start()
    {
        // A null or unknown key leaves the object as it is.
        if (Key != null && WardenModels.Parts.TryGetValue(Key, out var part)) WardenModels.Place(transform, part);
    }
}
