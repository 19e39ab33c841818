// Stand-in for the player's eyes in the world jobs: what the camera shows.
using System.ComponentModel;
using System.Globalization;
using System.Linq;

namespace Host
{
    public partial class Session
    {
        [Description("camera: where the camera is, how hard it shakes, the smoke puffs and the trees' falling leaves in the air")]
        private void Verb_camera(string[] args)
        {
            if (!GameCamera.instance) { Log("No camera here."); return; }
            int leaves = UnityEngine.Object.FindObjectsOfType<UnityEngine.ParticleSystem>().Count(ps => ps.emission.enabled && ps.GetComponentInParent<TreeBase>());
            Log(string.Format(CultureInfo.InvariantCulture, "Camera at {0}, shake {1:0.00}; {2} smoke puffs and {3} falling-leaf effects in the air.",
                GameCamera.instance.transform.position, GameCamera.instance.GetShake(), Smoke.GetTotalSmoke(), leaves));
        }
    }
}
