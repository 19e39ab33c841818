/*
 * Adjusts a tamed deer's saddle from the TameDeer config values. Start records the original local
 * transforms of the saddle and its attach point and adds the component to a static list. Apply
 * always works from those recorded values, so repeated calls never add up. ApplyAll reapplies
 * every live instance and returns how many it applied.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Bellero.Pets
{
    /// <summary>Fits the saddle: scale, the deer-relative down/forward
    /// offset and turn/tilt, applied on start and again whenever
    /// ApplyAll is called.</summary>
    internal class DeerSaddleFit : MonoBehaviour
    {
        /// <summary>
        /// Holds every instance whose Start found a saddle; OnDestroy removes it again.
        /// </summary>
        private static readonly List<DeerSaddleFit> All = new List<DeerSaddleFit>();
        private Transform _saddle, _attach;
        private Vector3 _saddleScale, _saddlePos, _attachPos;
        private Quaternion _saddleRot, _attachRot;

        private void Start()
        {
            // Without a Tameable or a saddle, the component never joins All and does nothing.
            var saddle = GetComponent<Tameable>() ? GetComponent<Tameable>().m_saddle : null;
            if (!saddle) return;
            _saddle = saddle.transform;
            _attach = saddle.m_attachPoint;
            _saddleScale = _saddle.localScale;
            _saddlePos = _saddle.localPosition;
            _saddleRot = _saddle.localRotation;
            if (_attach) { _attachPos = _attach.localPosition; _attachRot = _attach.localRotation; }
            All.Add(this);
            Apply();
        }

        private void OnDestroy() => All.Remove(this);

        public static int ApplyAll()
        {
            var n = 0;
            foreach (var f in All)
                if (f) { f.Apply(); n++; }
            return n;
        }

        private void Apply()
        {
            if (!_saddle) return;
            // Down and forward are the deer's own directions in world space, converted into the
            // saddle parent's space. With SaddleDown 0.1, the saddle drops 0.1 world units along
            // the deer's down whatever the parent's scale.
            var worldOffset = transform.TransformDirection(Vector3.down) * TameDeer.SaddleDown.Value
                            + transform.TransformDirection(Vector3.forward) * TameDeer.SaddleForward.Value;
            var parent = _saddle.parent;
            var localOffset = parent ? parent.InverseTransformVector(worldOffset) : worldOffset;
            Vector3 worldRight = transform.right, worldUp = transform.up;
            var axisX = parent ? parent.InverseTransformDirection(worldRight) : worldRight;
            var axisY = parent ? parent.InverseTransformDirection(worldUp) : worldUp;
            // Turn about the deer's up axis and tilt about its right axis, both expressed in the
            // parent's axes, applied on top of the original rotation.
            var extra = Quaternion.AngleAxis(TameDeer.SaddleTurn.Value, axisY)
                      * Quaternion.AngleAxis(TameDeer.SaddleTilt.Value, axisX);
            _saddle.localScale = _saddleScale * TameDeer.SaddleScale.Value;
            _saddle.localPosition = _saddlePos + localOffset;
            _saddle.localRotation = extra * _saddleRot;
            if (_attach)
            {
                // An attach point with the same parent moves as if fixed to the saddle, with its
                // original offset rotated by extra. Any other attach point only gets the same
                // world offset, with no turn or tilt.
                if (_attach.parent == parent)
                {
                    _attach.localPosition = _saddle.localPosition + extra * (_attachPos - _saddlePos);
                    _attach.localRotation = extra * _attachRot;
                }
                else
                {
                    var attachParent = _attach.parent;
                    _attach.localPosition = _attachPos + (attachParent ? attachParent.InverseTransformVector(worldOffset) : worldOffset);
                }
            }
        }
    }
}
