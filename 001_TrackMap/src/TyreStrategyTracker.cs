/*
 * Each frame, Update reads LatestTelemetry from LMUDataReader and turns the raw wear of each wheel
 * into a percentage held in four properties. Until a reader is found, all four keep their last
 * value, which is 0 at start.
 */
using UnityEngine;

/// <summary>
/// Follows the remaining life of the four tyres, 0 to 100 percent, from the wear the simulator
/// reports per wheel (1.0 is a new tyre).
/// </summary>
public class TyreStrategyTracker : MonoBehaviour
{
    public static TyreStrategyTracker Instance { get; private set; }

    [Header("References")]
    [Tooltip("LMUDataReader met live tyre wear per wiel.")]
    [SerializeField] private LMUDataReader lmuDataReader;

    public float FrontLeftLifePercent { get; private set; }
    public float FrontRightLifePercent { get; private set; }
    public float RearLeftLifePercent { get; private set; }
    public float RearRightLifePercent { get; private set; }

    private void Awake()
    {
        // The first instance becomes Instance; any later one destroys its own GameObject.
        if (Instance == null)
        {
            Instance = this;
        }
        else if (Instance != this)
        {
            Destroy(gameObject);
            return;
        }
    }

    private void Update()
    {
        if (lmuDataReader == null)
        {
            // The scene is searched every frame until a reader appears.
            lmuDataReader = FindFirstObjectByType<LMUDataReader>();

            if (lmuDataReader == null)
            {
                return;
            }
        }

        LMUDataReader.TelemetryDataFlat telemetry = lmuDataReader.LatestTelemetry;

        FrontLeftLifePercent = LifePercent(telemetry.frontLeft);
        FrontRightLifePercent = LifePercent(telemetry.frontRight);
        RearLeftLifePercent = LifePercent(telemetry.rearLeft);
        RearRightLifePercent = LifePercent(telemetry.rearRight);
    }

    private static float LifePercent(LMUDataReader.WheelTelemetryFlat wheel)
    {
        // The wear is clamped to 0..1 before scaling: 0.82 gives 82, 1.3 gives 100 and -0.1 gives
        // 0.
        return Mathf.Clamp01(wheel.tyreWearRaw) * 100.0f;
    }
}
