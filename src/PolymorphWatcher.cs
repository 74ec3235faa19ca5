using UnityEngine;
namespace ChaosPolymorph;
public class PolymorphWatcher : MonoBehaviour
{
    private Character _character;
    private ZNetView _nview;
    private int _bodyPrefab;
    private float _spawned;
    private float _nextCheck;
    private void Awake()
    {
        _character = GetComponent<Character>();
        _nview = GetComponent<ZNetView>();
        _spawned = Time.time;
        // who made THIS instance's body, taken as it starts up.
        if (_nview != null && _nview.IsValid())
            _bodyPrefab = _nview.GetZDO().GetPrefab();
    }
    private void Update()
    {
        if (Time.time < _nextCheck) return;
        _nextCheck = Time.time + 0.2f;
        if (_character == null || _nview == null || !_nview.IsValid()) return;
        ZDO zdo = _nview.GetZDO();
        if (_bodyPrefab == 0) _bodyPrefab = zdo.GetPrefab();
        // the ZDO now carries a different body: throw this instance away
        // so the world spawns the right one.
        if (zdo.GetPrefab() != _bodyPrefab)
        {
            Polymorph.RebuildInstance(_nview);
            return;
        }
        Polymorph.ApplyPassive(_character, zdo);
        if (!_nview.IsOwner() || Time.time - _spawned < 0.15f) return;
        Polymorph.ProcessPending(_character, zdo);
        Polymorph.CheckExpiry(_character, zdo);
    }
}
