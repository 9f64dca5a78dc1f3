/*
 * Moves the object vertically every frame by a running offset that rises to _highest, then falls
 * to _lowest, flipping direction at each bound.
 */
using UnityEngine;

[System.CLSCompliant(false)]
public class KiringkuHover : MonoBehaviour {
    public float _highest = 10f, _lowest = -10f, _current;
    public int _direction = 1;
    public float _speed = 0.05f;  // hover speed

    // Use this for initialization
    public void Start() {

    }

    // Update is called once per frame
    private void Update() {
        if (_direction > 0) {
            _current += _speed;
            // The step is the whole offset _current, not _speed.
            transform.Translate(0, _current, 0);
            // With _speed 0.05 starting at 0, _current reaches 10 after about 200 frames, and the
            // climb turns to a fall.
            if (_current >= _highest)
                _direction = -1;
        } else {
            _current -= _speed;
            transform.Translate(0, _current, 0);
            if (_current <= _lowest)
                _direction = 1;
        }
    }
}
