/*
 * Draws slope markers around the camera in a Unity game, loaded as a BepInEx plugin. A scan casts
 * rays straight down a grid of columns around the camera, keeps the hits on surfaces steeper than
 * 30 degrees, and turns each hit into a particle in one of two particle systems: one for standable
 * ground, one for the rest. Hits are cached per grid column, so a later scan over the same cells
 * reuses them instead of casting again. Each scan runs as a coroutine and yields whenever it has
 * used more than 1.5 ms of the frame. A shared scan id lets a stop, a mode change, a scene load or
 * a newer scan end an older scan at its next yield.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace MyFoothold;

[BepInPlugin(Id, "MyFoothold", "2.0.0")]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Config entries are null until BindConfig runs in Awake; every handler and Update reads their
    /// Value live, so a setting changed mid-game takes effect on the next scan or key press.
    /// </summary>
    private ConfigEntry<StandableColor> configStandableBallColor;
    private ConfigEntry<NonStandableColor> configNonStandableBallColor;
    private ConfigEntry<Mode> configMode;
    private ConfigEntry<KeyCode> configActivationKey;
    /// <summary>
    /// Number of identical particles spawned per hit (1 to 5). The materials blend additively, so
    /// stacked copies at one spot draw brighter.
    /// </summary>
    private ConfigEntry<int> IndicatorDensityMultiplier;

    /// <summary>
    /// Set in Awake before anything logs; the null! initializer only satisfies nullable analysis.
    /// </summary>
    internal static ManualLogSource Log { get; private set; } = null!;

    // Hits of each grid column, kept so later scans over the same cells need no new raycasts
    private Dictionary<int, FixedColumnData> _columnCache = new Dictionary<int, FixedColumnData>();

    // Buffers reused by every scan, so scans don't allocate
    private RaycastHit[] _raycastHitBuffer = new RaycastHit[10];

    /// <summary>
    /// Holds a copy of the cache keys while pruning, because entries can't be removed from a
    /// dictionary while its key collection is being enumerated; it grows to count + 1000 when the
    /// cache outgrows it.
    /// </summary>
    private int[] _keyPruneArrayBuffer = new int[1000];
    /// <summary>
    /// Ten slots, matching both the raycast hit buffer and Hit1..Hit10 in FixedColumnData, so one
    /// column keeps at most ten hits.
    /// </summary>
    private CachedResult[] _columnWorkerBuffer = new CachedResult[10];
    /// <summary>
    /// Number of valid entries in _columnWorkerBuffer after the last CalculateVerticalColumnData
    /// call; entries past it are stale.
    /// </summary>
    private int _columnWorkerBufferCount;
    /// <summary>
    /// Measures the time a scan has spent since its last yield, for the 1.5 ms per-frame budget.
    /// </summary>
    private System.Diagnostics.Stopwatch _budgetTimer = new System.Diagnostics.Stopwatch();
    private Vector3 _raycastOriginBuffer = Vector3.zero;
    private Vector3 _centerWorldPosBuffer = Vector3.zero;

    // Particle lists and arrays reused by every scan
    private List<ParticleSystem.Particle> _standableParticlesList = new List<ParticleSystem.Particle>(25000);

    /// <summary>
    /// Particles are gathered in the lists during a scan, then copied into the matching array
    /// because SetParticles takes an array and a count.
    /// </summary>
    private List<ParticleSystem.Particle> _nonStandableParticlesList = new List<ParticleSystem.Particle>(25000);
    /// <summary>
    /// Grown to count + 1000 whenever a scan produces more particles than fit. The fade routines
    /// also read particles back into these same arrays.
    /// </summary>
    private ParticleSystem.Particle[] _standableDataBuffer = new ParticleSystem.Particle[25000];
    private ParticleSystem.Particle[] _nonStandableDataBuffer = new ParticleSystem.Particle[25000];

    /// <summary>
    /// One surface hit in a column: the hit point, its normal, the slope angle in degrees from
    /// straight up, and whether the collider allows standing.
    /// </summary>
    internal struct CachedResult
    {
        public bool HasHit;
        public Vector3 HitPoint;
        public float Angle;
        public bool IsStandable;
        public Vector3 HitNormal;
    }

    /// <summary>
    /// Up to ten hits as plain fields instead of an array, so each dictionary value carries its
    /// hits inline with no array per column; only the first HitCount fields hold data.
    /// </summary>
    internal struct FixedColumnData
    {
        public int HitCount;
        public CachedResult Hit1, Hit2, Hit3, Hit4, Hit5, Hit6, Hit7, Hit8, Hit9, Hit10;
    }

    /// <summary>
    /// Parent of both particle systems; destroyed and rebuilt on each level scene load.
    /// </summary>
    private GameObject _particleSystemObject;
    private ParticleSystem _standableParticleSystem;
    private ParticleSystem _nonStandableParticleSystem;
    /// <summary>
    /// The donut material shows standable hits and the cross material the rest; each owns a
    /// generated texture that must be destroyed separately.
    /// </summary>
    private Material _proceduralDonutMaterial;
    private Material _proceduralCrossMaterial;

    /// <summary>
    /// Grid cells are half a unit wide; InvSnapSize is its reciprocal, and the two must change
    /// together.
    /// </summary>
    private const float SnapSize = 0.5f;
    private const float InvSnapSize = 2.0f;
    /// <summary>
    /// Column spacing equals SnapSize, so each loop step in a scan moves exactly one grid cell.
    /// </summary>
    private const float xFreq = 0.5f;
    private const float zFreq = 0.5f;
    /// <summary>
    /// The scan window spans -15 to +15 units on x and z in 0.5 steps, which is 61 × 61 = 3721
    /// columns.
    /// </summary>
    private const int xRange = 15;
    private const int zRange = 15;
    /// <summary>
    /// Rays start this far above the scan centre and travel twice this far, covering 10 units above
    /// and below the camera height.
    /// </summary>
    private const float yRange = 10f;

    /// <summary>
    /// In continuous mode, camera movement is checked every 0.5 s, and a rescan starts only after
    /// moving at least 1 unit since the last one.
    /// </summary>
    private const float ContinuousScanInterval = 0.5f;
    private const float TravelThreshold = 1.0f;
    /// <summary>
    /// True while the continuous loop should keep running; the loop tests it after every wait.
    /// </summary>
    private bool _isContinuousModeActive = false;
    private Vector3Int _lastContinuousSnappedPos3D = Vector3Int.zero;
    /// <summary>
    /// Only the continuous loop is stored here; single scans started by a key press or a colour
    /// change are not, and are stopped through the scan id alone.
    /// </summary>
    private Coroutine _activeScanCoroutine = null;
    // Each scan takes the next id; one whose id is no longer current ends at its next yield, so a
    // stop or a newer scan is never undone by a scan still spread over frames.
    private int _currentScanId = 0;

    internal enum Mode { Toggle, Trigger, FadeAway, Continuous }
    internal enum StandableColor { White, Green }
    internal enum NonStandableColor { Red, Magenta }

    /// <summary>
    /// Resolved from the colour settings by ResolveColorSettings, always with alpha 1.
    /// </summary>
    private Color _standableColorValue;
    private Color _nonStandableColorValue;
    /// <summary>
    /// Set on level scene loads and used as the only layers hit by scan rays.
    /// </summary>
    private LayerMask _terrainLayerMask;
    public const string Id = "my.calvarix.MyFoothold";
    public static Plugin Instance { get; private set; } = null!;

    /// <summary>
    /// BindConfig has to run before the SettingChanged subscriptions below, because the entries are
    /// null until then.
    /// </summary>
    private void Awake()
    {
        Log = Logger;
        Instance = this;

        Log.LogColorM("          Plugin " + Name + " " + Version + " is loading...");

        BindConfig();

        SceneManager.sceneLoaded += OnSceneLoaded;
        configStandableBallColor.SettingChanged += Color_SettingChanged;
        configNonStandableBallColor.SettingChanged += Color_SettingChanged;
        configMode.SettingChanged += ConfigMode_SettingChanged;
        IndicatorDensityMultiplier.SettingChanged += IndicatorDensityMultiplier_SettingChanged;

        Log.LogColorC("          Plugin " + Name + " " + Version + " is loaded!");
    }

    /// <summary>
    /// Only logs; the new density is read by the next scan.
    /// </summary>
    private void IndicatorDensityMultiplier_SettingChanged(object? sender, EventArgs e)
    {
        Log.LogMessage($"[Foothold] Indicator Density changed to: {IndicatorDensityMultiplier.Value}");
    }

    /// <summary>
    /// Every mode change stops the running loop and clears the markers and the cache. When the new
    /// mode is Continuous and a camera exists, the loop restarts at once without a key press.
    /// </summary>
    private void ConfigMode_SettingChanged(object? sender, EventArgs e)
    {
        Log.LogMessage($"[Foothold] Mode configuration changed to: {configMode.Value}");

        // Any running scan loop and scan are stopped first, so a mode change can't leave two
        // continuous loops, or an old scan, writing to the same systems.
        _currentScanId++;
        if (_activeScanCoroutine != null)
        {
            StopCoroutine(_activeScanCoroutine);
            _activeScanCoroutine = null;
        }

        // Clear particle systems
        if (_standableParticleSystem != null) _standableParticleSystem.Clear();
        if (_nonStandableParticleSystem != null) _nonStandableParticleSystem.Clear();

        _columnCache.Clear();
        _isContinuousModeActive = false;

        if (configMode.Value == Mode.Continuous && Camera.main != null)
        {
            _isContinuousModeActive = true;
            _lastContinuousSnappedPos3D = SnapToGrid(Camera.main.transform.position);
            _activeScanCoroutine = StartCoroutine(ContinuousScanLoopCoroutine());
        }
    }

    /// <summary>
    /// Recolours by starting a fresh scan with the new colours. That scan takes a new id, so any
    /// scan already running ends at its next yield.
    /// </summary>
    private void Color_SettingChanged(object? sender, EventArgs e)
    {
        Log.LogMessage("[Foothold] Color configuration changed mid-game. Refreshing visuals...");
        ResolveColorSettings();

        if (Camera.main != null)
        {
            StartCoroutine(PerformSlidingWindowScan(Camera.main.transform.position));
        }
    }

    /// <summary>
    /// The particle systems exist only after a level or airport scene loaded, so keys are ignored
    /// until then and whenever no main camera exists.
    /// </summary>
    private void Update()
    {
        if (_standableParticleSystem == null || _nonStandableParticleSystem == null || Camera.main == null) return;

        if (Input.GetKeyDown(configActivationKey.Value))
        {
            if (configMode.Value == Mode.Continuous)
            {
                ToggleContinuousMode();
            }
            else if (configMode.Value == Mode.Trigger || configMode.Value == Mode.FadeAway ||
                     configMode.Value == Mode.Toggle)
            {
                ExecuteSingleTriggerScan();
            }
        }
    }

    /// <summary>
    /// In Toggle mode, a press while any marker is visible hides them instead of scanning. Trigger
    /// and FadeAway always scan, and the new particles replace what the systems showed before.
    /// </summary>
    private void ExecuteSingleTriggerScan()
    {
        // A single scan does nothing while continuous mode is running
        if (_isContinuousModeActive) return;

        if (configMode.Value == Mode.Toggle)
        {
            bool isStdActive = _standableParticleSystem != null && _standableParticleSystem.particleCount > 0;
            bool isNonStdActive = _nonStandableParticleSystem != null && _nonStandableParticleSystem.particleCount > 0;

            if (isStdActive || isNonStdActive)
            {
                Log.LogMessage($"[Foothold] ({configMode.Value}) indicators are active. Toggling them OFF.");

                if (_activeStandableFadeCoroutine != null)
                {
                    StopCoroutine(_activeStandableFadeCoroutine);
                    _activeStandableFadeCoroutine = null;
                }

                if (_activeNonStandableFadeCoroutine != null)
                {
                    StopCoroutine(_activeNonStandableFadeCoroutine);
                    _activeNonStandableFadeCoroutine = null;
                }

                // Bumping the id ends a scan still spread over frames, so it can't redraw the
                // markers just hidden.
                _currentScanId++;
                if (_standableParticleSystem != null) _standableParticleSystem.Clear();
                if (_nonStandableParticleSystem != null) _nonStandableParticleSystem.Clear();
                return;
            }
        }

        // For FadeAway, Trigger, or inactive Toggle, execute standard scan initialization
        Log.LogMessage($"[Foothold] Single Scan ({configMode.Value}) requested. Toggling indicators ON.");
        StartCoroutine(PerformSlidingWindowScan(Camera.main.transform.position));
    }

    /// <summary>
    /// Flips the continuous state. Turning it on starts the loop; turning it off stops the loop and
    /// any scan, clears both systems and empties the cache.
    /// </summary>
    private void ToggleContinuousMode()
    {
        _isContinuousModeActive = !_isContinuousModeActive;

        if (_isContinuousModeActive)
        {
            Log.LogMessage("[Foothold] Continuous Mode: ACTIVATED.");
            _lastContinuousSnappedPos3D = SnapToGrid(Camera.main.transform.position);
            _activeScanCoroutine = StartCoroutine(ContinuousScanLoopCoroutine());
        }
        else
        {
            Log.LogMessage("[Foothold] Continuous Mode: DEACTIVATED.");
            _currentScanId++;
            if (_activeScanCoroutine != null)
            {
                StopCoroutine(_activeScanCoroutine);
                _activeScanCoroutine = null;
            }

            if (_standableParticleSystem != null) _standableParticleSystem.Clear();
            if (_nonStandableParticleSystem != null) _nonStandableParticleSystem.Clear();

            _columnCache.Clear();
        }
    }

    /// <summary>
    /// The first scan starts at once; after that the loop wakes every 0.5 s and rescans only when
    /// the camera has moved at least 1 unit. Example: a move of 0.8 units leaves the markers as
    /// they are, while one of 1.2 units starts a new scan. Waiting on each scan means scans never
    /// overlap inside this loop.
    /// </summary>
    private IEnumerator ContinuousScanLoopCoroutine()
    {
        Vector3 lastScanActualPosition = Camera.main.transform.position;

        // Scan at once, then again each time the camera has moved far enough
        yield return StartCoroutine(PerformSlidingWindowScan(lastScanActualPosition));

        while (_isContinuousModeActive)
        {
            yield return new WaitForSeconds(ContinuousScanInterval);
            // A missing camera or a stop only skips this round; the while condition then ends the
            // loop once the flag is false.
            if (Camera.main == null || !_isContinuousModeActive) continue;

            Vector3 currentPosition = Camera.main.transform.position;

            // Squared lengths are compared to avoid a square root; 1 × 1 keeps the threshold at 1
            // unit.
            if ((currentPosition - lastScanActualPosition).sqrMagnitude >= (TravelThreshold * TravelThreshold))
            {
                lastScanActualPosition = currentPosition;
                yield return StartCoroutine(PerformSlidingWindowScan(currentPosition));
            }
        }
    }

    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        // Every scene load stops scanning, including scenes that are not levels, because
        // continuous mode is switched off here and must be switched on again.
        _columnCache.Clear();
        // Coroutines on this plugin survive scene loads, so the loop and any scan are stopped and
        // the cache, which holds hits from the old scene, is emptied.
        _isContinuousModeActive = false;
        _currentScanId++;
        if (_activeScanCoroutine != null)
        {
            StopCoroutine(_activeScanCoroutine);
            _activeScanCoroutine = null;
        }

        // Only scene names starting with "Level_" or "Airport" get a terrain mask, colours and
        // particle systems; in other scenes the systems are not rebuilt.
        if (scene.name.StartsWith("Level_") || scene.name.StartsWith("Airport"))
        {
            _terrainLayerMask = HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap);
            ResolveColorSettings();
            InitializeParticleSystem();
        }
    }

    /// <summary>
    /// Rebuilds the visualizer from scratch: one parent object and two billboard particle systems,
    /// each with its own additive material and generated texture.
    /// </summary>
    private void InitializeParticleSystem()
    {
        if (_particleSystemObject != null) Destroy(_particleSystemObject);
        // Materials and textures are not freed along with the objects that use them.
        if (_proceduralDonutMaterial != null) Destroy(_proceduralDonutMaterial.GetTexture("_BaseMap"));
        if (_proceduralDonutMaterial != null) Destroy(_proceduralDonutMaterial);
        if (_proceduralCrossMaterial != null) Destroy(_proceduralCrossMaterial.GetTexture("_BaseMap"));
        if (_proceduralCrossMaterial != null) Destroy(_proceduralCrossMaterial);

        _particleSystemObject = new GameObject("Foothold_ParticleVisualizer");

        // 1. Initialize "StandableSystem" as a child
        GameObject standableObj = new GameObject("StandableSystem");
        standableObj.transform.SetParent(_particleSystemObject.transform);
        _standableParticleSystem = standableObj.AddComponent<ParticleSystem>();
        ConfigureBillboardModule(_standableParticleSystem);

        _proceduralDonutMaterial = new Material(Shader.Find("Universal Render Pipeline/Particles/Unlit"));
        // Render queue 3510 puts the donuts after the crosses at 3500, both in the transparent
        // range.
        _proceduralDonutMaterial.renderQueue = 3510;
        _proceduralDonutMaterial.SetFloat("_Surface", 1);
        _proceduralDonutMaterial.SetFloat("_Blend", 1);
        _proceduralDonutMaterial.SetInt("_SrcBlend", (int)BlendMode.One);
        // Blend One/One adds the particle colour to what is already on screen, so the black parts
        // of the texture add nothing and look see-through, and only the white shape shows.
        _proceduralDonutMaterial.SetInt("_DstBlend", (int)BlendMode.One);
        // Depth writes are off, so overlapping markers don't hide each other.
        _proceduralDonutMaterial.SetInt("_ZWrite", 0);
        _proceduralDonutMaterial.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        _proceduralDonutMaterial.EnableKeyword("_BLENDMODE_ADD");
        _proceduralDonutMaterial.SetTexture("_BaseMap", CreateDonutTexture(52));
        var standableRenderer = standableObj.GetComponent<ParticleSystemRenderer>();
        standableRenderer.renderMode = ParticleSystemRenderMode.Billboard;
        standableRenderer.material = _proceduralDonutMaterial;

        // 2. Initialize "NonStandableSystem" as a child
        GameObject nonStandableObj = new GameObject("NonStandableSystem");
        nonStandableObj.transform.SetParent(_particleSystemObject.transform);
        _nonStandableParticleSystem = nonStandableObj.AddComponent<ParticleSystem>();
        ConfigureBillboardModule(_nonStandableParticleSystem);

        _proceduralCrossMaterial = new Material(Shader.Find("Universal Render Pipeline/Particles/Unlit"));
        _proceduralCrossMaterial.renderQueue = 3500;
        _proceduralCrossMaterial.SetFloat("_Surface", 1);
        _proceduralCrossMaterial.SetFloat("_Blend", 1);
        _proceduralCrossMaterial.SetInt("_SrcBlend", (int)BlendMode.One);
        _proceduralCrossMaterial.SetInt("_DstBlend", (int)BlendMode.One);
        _proceduralCrossMaterial.SetInt("_ZWrite", 0);
        _proceduralCrossMaterial.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        _proceduralCrossMaterial.EnableKeyword("_BLENDMODE_ADD");
        _proceduralCrossMaterial.SetTexture("_BaseMap", CreateCrossTexture(52));
        var nonStandableRenderer = nonStandableObj.GetComponent<ParticleSystemRenderer>();
        nonStandableRenderer.renderMode = ParticleSystemRenderMode.Billboard;
        nonStandableRenderer.material = _proceduralCrossMaterial;
    }

    /// <summary>
    /// Emission is off, so the system shows only particles placed through SetParticles. World
    /// simulation space keeps those particles at their world positions, and with colour over
    /// lifetime off, each particle's startColor is drawn unchanged.
    /// </summary>
    private void ConfigureBillboardModule(ParticleSystem ps)
    {
        var emission = ps.emission;
        emission.enabled = false;

        var main = ps.main;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.loop = false;
        main.playOnAwake = false;
        // At most 50,000 live particles per system.
        main.maxParticles = 50000;

        var colorOverLifetime = ps.colorOverLifetime;
        colorOverLifetime.enabled = false;
    }

    // Casts one ray down a grid column and keeps its steep hits in the worker buffer
    private void CalculateVerticalColumnData(Vector3 raycastOrigin, float raycastDistance)
    {
        // Reset first, so a column with no hits leaves the count at zero and no older hits are
        // read.
        _columnWorkerBufferCount = 0;

        // Every hit down the column, without allocating
        int hitCount = Physics.RaycastNonAlloc(
            raycastOrigin,
            Vector3.down,
            _raycastHitBuffer,
            raycastDistance,
            _terrainLayerMask,
            QueryTriggerInteraction.Ignore
        );

        // At most ten hits come back, since the hit buffer has ten slots; the count check also
        // stops the worker buffer from overflowing.
        for (int i = 0; i < hitCount; i++)
        {
            if (_columnWorkerBufferCount >= 10) break;

            RaycastHit rawHit = _raycastHitBuffer[i];
            // The angle between the surface normal and straight up: 0 for flat ground, 90 for a
            // vertical wall.
            float angle = Vector3.Angle(Vector3.up, rawHit.normal);

            // Skip surfaces with a slope of 30 degrees or less
            if (angle <= 30.0f) continue;

            // A collider with no CollisionModifier counts as standable; one with it uses its
            // standable flag.
            bool isStandable = true;
            var collisionModifier = rawHit.collider.GetComponent<CollisionModifier>();
            if (collisionModifier != null)
            {
                isStandable = collisionModifier.standable;
            }

            _columnWorkerBuffer[_columnWorkerBufferCount] = new CachedResult
            {
                HasHit = true,
                HitPoint = rawHit.point,
                Angle = angle,
                IsStandable = isStandable,
                HitNormal = rawHit.normal
            };
            _columnWorkerBufferCount++;
        }
    }

    /// <summary>
    /// The scan centre is snapped to the grid on x and z but keeps the camera's exact height.
    /// Example: a camera at x = 3.3 gives cell 7 and a centre at x = 3.5; the column at xPos = -15
    /// then has key 7 - 30 = -23 and its ray starts at x = -11.5, which is -23 × 0.5, so origin and
    /// key always name the same cell.
    /// </summary>
    private IEnumerator PerformSlidingWindowScan(Vector3 centerPosition)
    {
        int scanId = ++_currentScanId;
        Vector2Int centerSnapped2D = SnapToGrid2D(centerPosition);
        _centerWorldPosBuffer.x = centerSnapped2D.x * SnapSize;
        _centerWorldPosBuffer.y = centerPosition.y;
        _centerWorldPosBuffer.z = centerSnapped2D.y * SnapSize;

        // Rays start yRange above the centre and reach yRange below it
        float raycastStartY = _centerWorldPosBuffer.y + yRange;
        float raycastDistance = yRange * 2f;
        // 625 is 25 squared, so both the pruning and the hit filter use a 25-unit radius.
        float maxDistanceSq = 625f;

        // Prune cached columns that lie outside the scan radius
        if (configMode.Value != Mode.FadeAway)
        {
            int cacheCount = _columnCache.Count;
            if (_keyPruneArrayBuffer.Length < cacheCount)
                _keyPruneArrayBuffer = new int[cacheCount + 1000];

            _columnCache.Keys.CopyTo(_keyPruneArrayBuffer, 0);

            for (int k = 0; k < cacheCount; k++)
            {
                int packedKey = _keyPruneArrayBuffer[k];
                // Unpacks the x and z cell indices, sign-extending each 10-bit field. Example:
                // cell -3 is stored as 1021 (0x3FD); bit 9 (0x200) is set, so ORing in the high
                // bits gives -3 again.
                int xBits = packedKey >> 22;
                int zBits = packedKey & 0x3FF;

                if ((xBits & 0x200) != 0) xBits |= unchecked((int)0xFFFFFC00);
                if ((zBits & 0x200) != 0) zBits |= unchecked((int)0xFFFFFC00);

                // Only x and z decide pruning; the distance is measured at the camera's own
                // height, so a column is dropped when it lies more than 25 units away
                // horizontally.
                Vector3 originPos = new Vector3(xBits * SnapSize, centerPosition.y, zBits * SnapSize);
                if ((originPos - centerPosition).sqrMagnitude > maxDistanceSq)
                {
                    _columnCache.Remove(packedKey);
                }
            }
        }

        _budgetTimer.Restart();
        _standableParticlesList.Clear();
        _nonStandableParticlesList.Clear();

        float xPos, zPos;

        for (xPos = -xRange; xPos <= xRange; xPos += xFreq)
        {
            for (zPos = -zRange; zPos <= zRange; zPos += zFreq)
            {
                // Grid keys are whole cell indices, so float steps can't drift between scans
                int xGridKey = centerSnapped2D.x + Mathf.RoundToInt(xPos * InvSnapSize);
                int zGridKey = centerSnapped2D.y + Mathf.RoundToInt(zPos * InvSnapSize);

                // Packs 3 integers into one int
                // xGridKey gets 10 bits (0-1023)
                // zGridKey gets 10 bits (0-1023)
                // centerPosition.y scaled by 2 gets 12 bits
                int uniqueIntKey = (xGridKey & 0x3FF) << 22 | (Mathf.RoundToInt(centerPosition.y * InvSnapSize) & 0xFFF) << 10 | (zGridKey & 0x3FF);

                FixedColumnData columnData;
                // Only a cache miss casts a ray; a hit reuses the stored column.
                if (!_columnCache.TryGetValue(uniqueIntKey, out columnData))
                {
                    _raycastOriginBuffer.x = _centerWorldPosBuffer.x + xPos;
                    _raycastOriginBuffer.y = raycastStartY;
                    _raycastOriginBuffer.z = _centerWorldPosBuffer.z + zPos;

                    CalculateVerticalColumnData(_raycastOriginBuffer, raycastDistance);

                    // The ten ifs copy only the valid hits; Hit fields past HitCount stay default.
                    columnData = new FixedColumnData { HitCount = Mathf.Min(_columnWorkerBufferCount, 10) };
                    if (columnData.HitCount >= 1) columnData.Hit1 = _columnWorkerBuffer[0];
                    if (columnData.HitCount >= 2) columnData.Hit2 = _columnWorkerBuffer[1];
                    if (columnData.HitCount >= 3) columnData.Hit3 = _columnWorkerBuffer[2];
                    if (columnData.HitCount >= 4) columnData.Hit4 = _columnWorkerBuffer[3];
                    if (columnData.HitCount >= 5) columnData.Hit5 = _columnWorkerBuffer[4];
                    if (columnData.HitCount >= 6) columnData.Hit6 = _columnWorkerBuffer[5];
                    if (columnData.HitCount >= 7) columnData.Hit7 = _columnWorkerBuffer[6];
                    if (columnData.HitCount >= 8) columnData.Hit8 = _columnWorkerBuffer[7];
                    if (columnData.HitCount >= 9) columnData.Hit9 = _columnWorkerBuffer[8];
                    if (columnData.HitCount >= 10) columnData.Hit10 = _columnWorkerBuffer[9];

                    _columnCache[uniqueIntKey] = columnData;
                }

                for (int i = 0; i < columnData.HitCount; i++)
                {
                    // Picks the i-th named field, since the hits are fields and not an array.
                    CachedResult result = (i == 0) ? columnData.Hit1 :
                                          (i == 1) ? columnData.Hit2 :
                                          (i == 2) ? columnData.Hit3 :
                                          (i == 3) ? columnData.Hit4 :
                                          (i == 4) ? columnData.Hit5 :
                                          (i == 5) ? columnData.Hit6 :
                                          (i == 6) ? columnData.Hit7 :
                                          (i == 7) ? columnData.Hit8 :
                                          (i == 8) ? columnData.Hit9 : columnData.Hit10;

                    // Each hit is measured against the exact, unsnapped camera position, so cached
                    // hits more than 25 units away are left out of this scan.
                    if ((result.HitPoint - centerPosition).sqrMagnitude > maxDistanceSq) continue;

                    // Only surfaces steeper than 30 degrees reach this point. Standable needs both
                    // the collider flag and a slope under 50 degrees, so 30–50 degrees on
                    // standable ground gets the standable colour, and anything at 50 or more, or
                    // on a non-standable collider, gets the other.
                    bool isStandableSlope = result.IsStandable && (result.Angle < 50.0f);
                    Color particleColor = isStandableSlope ? _standableColorValue : _nonStandableColorValue;
                    float visualNormalOffset = 0.15f;
                    // The marker is lifted 0.15 units off the surface along its normal, so it sits
                    // just in front of the surface instead of inside it.
                    Vector3 spawnPosition = result.HitPoint + (result.HitNormal * visualNormalOffset);

                    var particle = new ParticleSystem.Particle
                    {
                        position = spawnPosition,
                        startColor = particleColor,
                        startSize = 0.2f,
                        remainingLifetime = configMode.Value == Mode.FadeAway ? 4.0f : float.PositiveInfinity
                    };

                    // With density 3, each hit adds three identical particles at one point, and
                    // additive blending makes that spot three times as bright.
                    for (int d = 0; d < IndicatorDensityMultiplier.Value; d++)
                    {
                        if (isStandableSlope)
                            _standableParticlesList.Add(particle);
                        else
                            _nonStandableParticlesList.Add(particle);
                    }
                }

                // The check runs once per column, so one frame can exceed 1.5 ms by the cost of a
                // single column.
                if (_budgetTimer.Elapsed.TotalMilliseconds > 1.5)
                {
                    yield return null;
                    // The lists and buffers are shared, so a scan that was stopped or overtaken
                    // ends here.
                    if (scanId != _currentScanId) yield break;
                    // The timer restarts only after a yield, so the next frame gets its own 1.5
                    // ms.
                    _budgetTimer.Restart();
                }
            }
        }

        // Show the standable markers, and in FadeAway start their fade
        int stdCount = _standableParticlesList.Count;
        if (_standableParticleSystem != null)
        {
            // SetParticles replaces everything the system showed. When this scan found no
            // standable hits, the old markers are cleared only in Continuous mode; in the other
            // modes they stay.
            if (stdCount > 0)
            {
                if (_standableDataBuffer.Length < stdCount)
                    _standableDataBuffer = new ParticleSystem.Particle[stdCount + 1000];

                _standableParticlesList.CopyTo(_standableDataBuffer);
                _standableParticleSystem.SetParticles(_standableDataBuffer, stdCount);

                if (configMode.Value == Mode.FadeAway)
                {
                    if (_activeStandableFadeCoroutine != null) StopCoroutine(_activeStandableFadeCoroutine);
                    // Any earlier fade is stopped first, so two fades never write to this system
                    // at once.
                    _activeStandableFadeCoroutine = StartCoroutine(SmoothStandableFadeRoutine(_standableParticleSystem, _standableDataBuffer, stdCount));
                }
            }
            else if (configMode.Value == Mode.Continuous)
            {
                _standableParticleSystem.Clear();
            }
        }

        // Show the non-standable markers, and in FadeAway start their fade
        int nonCount = _nonStandableParticlesList.Count;
        if (_nonStandableParticleSystem != null)
        {
            // Same handling as the standable system, using the non-standable list, buffer and
            // fade.
            if (nonCount > 0)
            {
                if (_nonStandableDataBuffer.Length < nonCount)
                    _nonStandableDataBuffer = new ParticleSystem.Particle[nonCount + 1000];

                _nonStandableParticlesList.CopyTo(_nonStandableDataBuffer);
                _nonStandableParticleSystem.SetParticles(_nonStandableDataBuffer, nonCount);

                if (configMode.Value == Mode.FadeAway)
                {
                    if (_activeNonStandableFadeCoroutine != null) StopCoroutine(_activeNonStandableFadeCoroutine);
                    _activeNonStandableFadeCoroutine = StartCoroutine(SmoothNonStandableFadeRoutine(_nonStandableParticleSystem, _nonStandableDataBuffer, nonCount));
                }
            }
            else if (configMode.Value == Mode.Continuous)
            {
                _nonStandableParticleSystem.Clear();
            }
        }
    }

    // Waits 3 seconds, then dims the standable markers to nothing over 1 second
    private IEnumerator SmoothStandableFadeRoutine(ParticleSystem targetSystem, ParticleSystem.Particle[] systemBuffer, int particleCount)
    {
        yield return new WaitForSeconds(3.0f);

        float elapsedFadeTime = 0f;
        float fadeDuration = 1.0f;
        // The colour is read once when the fade starts; a colour change during the fade doesn't
        // alter it.
        Color baseConfigColor = _standableColorValue;

        while (elapsedFadeTime < fadeDuration)
        {
            elapsedFadeTime += Time.deltaTime;
            // Falls linearly from 1 to 0 over the second. Example: 0.25 s in, colours are at 75%.
            float luminanceFactor = Mathf.Clamp01(1.0f - (elapsedFadeTime / fadeDuration));

            // Stops as soon as the system is gone or the mode is no longer FadeAway, leaving the
            // particles as they are.
            if (targetSystem == null || configMode.Value != Mode.FadeAway) yield break;

            targetSystem.GetParticles(systemBuffer, particleCount);
            for (int i = 0; i < particleCount; i++)
            {
                // Only RGB is scaled and alpha stays 1, because with additive blending a colour
                // dimmed to black is invisible.
                systemBuffer[i].startColor = new Color(
                    baseConfigColor.r * luminanceFactor,
                    baseConfigColor.g * luminanceFactor,
                    baseConfigColor.b * luminanceFactor,
                    1.0f
                );
            }
            targetSystem.SetParticles(systemBuffer, particleCount);

            yield return null;
        }

        // Clears the system when the fade ends and drops the handle, so the next fade starts
        // clean.
        if (targetSystem != null) targetSystem.Clear();
        _activeStandableFadeCoroutine = null;
    }

    // Waits 3 seconds, then dims the non-standable markers to nothing over 1 second
    private IEnumerator SmoothNonStandableFadeRoutine(ParticleSystem targetSystem, ParticleSystem.Particle[] systemBuffer, int particleCount)
    {
        yield return new WaitForSeconds(3.0f);

        float elapsedFadeTime = 0f;
        float fadeDuration = 1.0f;
        // The colour is read once when the fade starts; a colour change during the fade doesn't
        // alter it.
        Color baseConfigColor = _nonStandableColorValue;

        while (elapsedFadeTime < fadeDuration)
        {
            elapsedFadeTime += Time.deltaTime;
            float luminanceFactor = Mathf.Clamp01(1.0f - (elapsedFadeTime / fadeDuration));

            // Stops as soon as the system is gone or the mode is no longer FadeAway, leaving the
            // particles as they are.
            if (targetSystem == null || configMode.Value != Mode.FadeAway) yield break;

            targetSystem.GetParticles(systemBuffer, particleCount);
            for (int i = 0; i < particleCount; i++)
            {
                systemBuffer[i].startColor = new Color(
                    baseConfigColor.r * luminanceFactor,
                    baseConfigColor.g * luminanceFactor,
                    baseConfigColor.b * luminanceFactor,
                    1.0f
                );
            }
            targetSystem.SetParticles(systemBuffer, particleCount);

            yield return null;
        }

        if (targetSystem != null) targetSystem.Clear();
        _activeNonStandableFadeCoroutine = null;
    }

    /// <summary>
    /// Handles of the running fades, kept so a new fade or a Toggle hide can stop them; each
    /// routine sets its own back to null when it finishes.
    /// </summary>
    private Coroutine _activeStandableFadeCoroutine = null;
    private Coroutine _activeNonStandableFadeCoroutine = null;

    private void BindConfig()
    {
        configStandableBallColor = Config.Bind(
            "General", "Standable ground Color", StandableColor.Green,
            "Change the ball color of standable ground.");

        configNonStandableBallColor = Config.Bind(
            "General", "Non-standable ground Color", NonStandableColor.Red,
            "Change the ball color of non-standable ground.");

        configActivationKey = Config.Bind(
            "General", "Activation Key", KeyCode.F);

        // Limited by the config to 1–5; the value is read again for every hit during a scan.
        IndicatorDensityMultiplier = Config.Bind(
            "General",
            "Indicators Density",
            3,
            new ConfigDescription(
                "Density of the indicator. Higher value makes them easier to see in bright daylight.",
                new AcceptableValueRange<int>(1, 5)
            ));

        configMode = Config.Bind(
            "General", "Activation Mode", Mode.FadeAway,
            "Toggle: Press once to activate. Press again to hide.\r\n" +
            "Trigger: Activates every time the button is pressed. The indicators will remain visible.\r\n" +
            "Fade Away: Activates every time the button is pressed. The indicators will fade away after 3 seconds.\r\n" +
            "Continuous: Press once to activate repeat scanning. Press again to stop.");
    }

    // Grid cells are half a unit; positions are rounded to cell indices
    private Vector2Int SnapToGrid2D(Vector3 position)
    {
        // The tiny bias tips exact halfway values upward, because Mathf.RoundToInt rounds halves
        // to the even number. Example: x = 1.25 gives 2.5, which would round to 2; with the bias
        // it rounds to 3.
        return new Vector2Int(
            Mathf.RoundToInt((position.x * InvSnapSize) + 0.000001f),
            Mathf.RoundToInt((position.z * InvSnapSize) + 0.000001f)
        );
    }

    private Vector3Int SnapToGrid(Vector3 position)
    {
        return new Vector3Int(
            Mathf.RoundToInt((position.x * InvSnapSize) + 0.000001f),
            Mathf.RoundToInt((position.y * InvSnapSize) + 0.000001f),
            Mathf.RoundToInt((position.z * InvSnapSize) + 0.000001f)
        );
    }

    private void ResolveColorSettings()
    {
        // Any value other than Green gives white, and any value other than Magenta gives red.
        _standableColorValue = configStandableBallColor.Value == StandableColor.Green ? Color.green : Color.white;
        _nonStandableColorValue = configNonStandableBallColor.Value == NonStandableColor.Magenta
            ? Color.magenta
            : Color.red;

        _standableColorValue.a = 1.0f;
        _nonStandableColorValue.a = 1.0f;
    }

    /// <summary>
    /// White ring between radii 0.24 and 0.46 of the size, black elsewhere. Example: size 52 gives
    /// centre 26, an inner radius of about 12.5 and an outer one of about 23.9; pixel (40, 26) lies
    /// 14 from the centre and is white.
    /// </summary>
    private Texture2D CreateDonutTexture(int size)
    {
        Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
        float center = size / 2.0f;
        float outerRadius = size * 0.46f;
        float innerRadius = size * 0.24f;

        for (int x = 0; x < size; x++)
        {
            for (int y = 0; y < size; y++)
            {
                float dx = x - center;
                float dy = y - center;
                float dist = Mathf.Sqrt(dx * dx + dy * dy);
                if (dist <= outerRadius && dist >= innerRadius)
                    tex.SetPixel(x, y, Color.white);
                else
                    tex.SetPixel(x, y, Color.black);
            }
        }

        tex.Apply();
        return tex;
    }

    private Texture2D CreateCrossTexture(int size)
    {
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
        // d1 and d2 are offsets from the two diagonals, measured along an axis. Example with size
        // 52: pixel (30, 21) has d1 = 9 and is white, while pixel (20, 5) has d1 = 15 and d2 = 26
        // and is black.
        int max = size - 1;
        // The cross lines reach 10 pixels on each side of the diagonals.
        float thickness = 10f;

        for (int x = 0; x < size; x++)
        {
            for (int y = 0; y < size; y++)
            {
                float d1 = Mathf.Abs(x - y);
                float d2 = Mathf.Abs(x + y - max);
                float distToNearestLine = Mathf.Min(d1, d2);
                if (distToNearestLine <= thickness)
                    tex.SetPixel(x, y, Color.white);
                else
                    tex.SetPixel(x, y, Color.black);
            }
        }

        tex.Apply();
        return tex;
    }

    public static string Name => "MyFoothold";
    public static string Version => "2.0.0";
}
