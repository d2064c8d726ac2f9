/*
 * Plays bell chimes from a bell-saddled Lox while it moves. Update does nothing until
 * _nextChimeTime. If the network view is invalid, the flag is missing, or horizontal speed is
 * under 0.15, it only checks again after 0.5 seconds. Otherwise it plays a random clip from
 * Plugin.BellSaddleSounds. It then waits 1.2 to 2.8 seconds when running (speed at least 4.5) or
 * 4.5 to 8.5 seconds when walking, so faster movement rings more often. Lox without the bell keep
 * polling every 0.5 seconds without playing anything.
 */
using UnityEngine;

namespace LoxSaddleBags
{
    public class LoxBellSaddleChimeController : MonoBehaviour
    {
        private Tameable _tameable;
        private ZNetView _nview;
        private Rigidbody _rigidbody;
        private AudioSource _audioSource;

        private float _nextChimeTime;

        private const float StandingSpeed = 0.15f;
        private const float RunningSpeed = 4.5f;

        // Spokojny spacer
        private const float WalkMinDelay = 4.5f;
        private const float WalkMaxDelay = 8.5f;

        // Bieg
        private const float RunMinDelay = 1.2f;
        private const float RunMaxDelay = 2.8f;

        // Stanie
        private const float CheckAgainDelay = 0.5f;

        private const float Volume = 0.42f;

        private void Awake()
        {
            _tameable = GetComponent<Tameable>();
            _nview = GetComponent<ZNetView>();
            _rigidbody = GetComponent<Rigidbody>();

            // A dedicated fully 3D source with linear rolloff: the chime is at full volume within
            // 3 units and fades to silence at 24 units.
            _audioSource = gameObject.AddComponent<AudioSource>();
            _audioSource.playOnAwake = false;
            _audioSource.loop = false;
            _audioSource.spatialBlend = 1f;
            _audioSource.minDistance = 3f;
            _audioSource.maxDistance = 24f;
            _audioSource.rolloffMode = AudioRolloffMode.Linear;

            // The first check happens 0.5 seconds after the component wakes.
            ScheduleNextCheck(CheckAgainDelay);
        }

        private void Update()
        {
            if (Time.time < _nextChimeTime) return;

            if (_tameable == null || _nview == null || !_nview.IsValid())
            {
                ScheduleNextCheck(CheckAgainDelay);
                return;
            }

            if (!LoxBellSaddle.HasBellSaddle(_tameable))
            {
                ScheduleNextCheck(CheckAgainDelay);
                return;
            }

            float speed = GetHorizontalSpeed();

            if (speed < StandingSpeed)
            {
                ScheduleNextCheck(CheckAgainDelay);
                return;
            }

            PlayRandomChime(speed);

            if (speed >= RunningSpeed)
            {
                ScheduleNextChime(RunMinDelay, RunMaxDelay);
            }
            else
            {
                ScheduleNextChime(WalkMinDelay, WalkMaxDelay);
            }
        }

        private float GetHorizontalSpeed()
        {
            if (_rigidbody == null) return 0f;

            Vector3 velocity = _rigidbody.velocity;
            // Vertical velocity is dropped, so falling or jumping alone does not count as walking.
            velocity.y = 0f;

            return velocity.magnitude;
        }

        private void PlayRandomChime(float speed)
        {
            if (Plugin.BellSaddleSounds == null || Plugin.BellSaddleSounds.Length == 0)
            {
                return;
            }

            // Integer Random.Range excludes its upper bound, so the index always falls inside the
            // array.
            AudioClip clip = Plugin.BellSaddleSounds[Random.Range(0, Plugin.BellSaddleSounds.Length)];

            if (clip == null) return;

            if (speed >= RunningSpeed)
            {
                // Szybszy beat przy bieganiu
                _audioSource.pitch = Random.Range(1.02f, 1.12f);
            }
            else
            {
                // Spokojniejszy beat przy spacerze
                _audioSource.pitch = Random.Range(0.92f, 1.04f);
            }

            // PlayOneShot lets a new chime overlap one that is still sounding, scaled by the 0.42
            // volume.
            _audioSource.PlayOneShot(clip, Volume);
        }

        private void ScheduleNextChime(float minDelay, float maxDelay)
        {
            // Float Random.Range can return any value from min to max inclusive; for a walk, for
            // example, the next chime comes 4.5 to 8.5 seconds later.
            _nextChimeTime = Time.time + Random.Range(minDelay, maxDelay);
        }

        private void ScheduleNextCheck(float delay)
        {
            _nextChimeTime = Time.time + delay;
        }
    }
}
