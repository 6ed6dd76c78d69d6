using UnityEngine;

namespace StandingStonesOfValheim
{
    // Fades the lamp in while the game says it is night and out again by day.
    internal class StoneGlow : MonoBehaviour
    {
        private const float NightIntensity = 0.9f;

        private Light lamp;

        private void Awake()
        {
            lamp = GetComponent<Light>();
        }

        private void Update()
        {
            if (lamp == null)
            {
                return;
            }

            float target = EnvMan.IsNight() ? NightIntensity : 0f;
            // 0.3 per second, so full strength of 0.9 takes 3 seconds.
            lamp.intensity = Mathf.MoveTowards(lamp.intensity, target, Time.deltaTime * 0.3f);
            // Switched off when nearly dark, so it costs nothing by day.
            lamp.enabled = lamp.intensity > 0.01f;
        }
    }
}
