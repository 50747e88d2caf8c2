// Stand-in for the game's EnvMan: the time of day as a day fraction (0 midnight, 0.5 noon) that runs on with time.
using UnityEngine;

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    public float m_dayLengthSec = 1200f;
    // Stand-in only: the host sets the time of day here.
    public float m_dayFraction = 0.4f;

    static EnvMan() { StandInEngine.WorldReset += () => instance = null; }

    private void Awake() => instance = this;

    private void Update()
    {
        if (m_dayLengthSec > 0f) m_dayFraction = Mathf.Repeat(m_dayFraction + Time.deltaTime / m_dayLengthSec, 1f);
    }

    public static bool IsDay() => instance != null && instance.m_dayFraction >= 0.25f && instance.m_dayFraction <= 0.75f;
    public static bool IsNight() => instance != null && !IsDay();
    public static bool IsAfternoon() => instance != null && instance.m_dayFraction > 0.5f && instance.m_dayFraction <= 0.75f;
}
