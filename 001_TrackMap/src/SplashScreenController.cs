/*
 * Builds a full-screen overlay splash at runtime and plays a four-piece logo assembly animation.
 * At the same time it picks the dashboard or the license scene and loads that scene additively.
 * Awake builds the canvas and the pieces, and Start then launches two coroutines that run side by
 * side. One checks the stored license through LicenseManager, loads the chosen scene, makes it
 * active and sets targetSceneReady. The other runs the assembly, flash, settle and hold, waits on
 * that flag, then fades the canvas out and unloads the scene this controller belongs to.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

public class SplashScreenController : MonoBehaviour
{
    [Header("Splash Setup")]
    [SerializeField] private Sprite hyperLapLogo;

    [Header("Startup Routing")]
    [SerializeField] private string dashboardSceneName = "Dashboard";
    /// <summary>
    /// Used when the stored license is not valid and also when LicenseManager.Instance is still
    /// null after the creation attempt.
    /// </summary>
    [SerializeField] private string licenseSceneName = "LicenseScene";

    [Header("Logo Size")]
    [SerializeField] private float logoSize = 520f;

    [Header("Timing")]
    [SerializeField] private float startDelay = 0.2f;
    /// <summary>
    /// Phases run in order startDelay, assembly, flash, settle, hold, then the crossfade, all timed
    /// in real seconds so Time.timeScale has no effect.
    /// </summary>
    [SerializeField] private float assembleDuration = 1.05f;
    [SerializeField] private float settleDuration = 0.22f;
    [SerializeField] private float holdDuration = 0.7f;
    [SerializeField] private float crossFadeDuration = 1.0f;

    [Header("Assembly Animation")]
    [SerializeField] private float pieceTravelDistance = 360f;
    [SerializeField] private float pieceStartRotation = 9f;
    /// <summary>
    /// Scale the logo root reaches at the end of assembly; the settle phase eases it back to 1.
    /// </summary>
    [SerializeField] private float assemblyOvershoot = 1.035f;

    [Header("Background")]
    [SerializeField] private Color backgroundColor = new Color(0.004f, 0.006f, 0.010f);

    private Canvas splashCanvas;
    private CanvasGroup canvasGroup;
    private RectTransform logoRoot;
    private LogoPiece[] pieces;
    private Image flashImage;

    private AsyncOperation targetLoadOperation;
    private Scene targetScene;
    private string targetSceneName;
    /// <summary>
    /// Set only by LoadTargetSceneAdditive after the target scene is loaded and made active;
    /// PlaySplashSequence polls it before fading out.
    /// </summary>
    private bool targetSceneReady = false;

    private void Awake()
    {
        // Keeps the player updating while the window is unfocused, so loading and animation
        // continue.
        Application.runInBackground = true;
        CreateSplashUI();
    }

    private void Start()
    {
        // Both coroutines start in the same frame and run concurrently, coordinating only through
        // targetSceneReady.
        StartCoroutine(ResolveLicenseAndLoadTarget());
        StartCoroutine(PlaySplashSequence());
    }

    private void CreateSplashUI()
    {
        GameObject canvasObject = new GameObject("HyperLapSplashCanvas");
        splashCanvas = canvasObject.AddComponent<Canvas>();
        splashCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // A high sort order draws this overlay above screen-space overlay canvases with a lower
        // sortingOrder.
        splashCanvas.sortingOrder = 10000;

        CanvasScaler scaler = canvasObject.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        // 0.5 weights width and height equally; at 3840 by 2160 both ratios are 2, so the UI
        // scales by 2.
        scaler.matchWidthOrHeight = 0.5f;

        canvasObject.AddComponent<GraphicRaycaster>();

        // The crossfade lowers this group's alpha, which fades background, flash and logo
        // together.
        canvasGroup = canvasObject.AddComponent<CanvasGroup>();
        canvasGroup.alpha = 1f;

        GameObject background = new GameObject("Background");
        background.transform.SetParent(canvasObject.transform, false);

        Image backgroundImage = background.AddComponent<Image>();
        backgroundImage.color = backgroundColor;
        StretchFullScreen(backgroundImage.rectTransform);

        // Created between the background and the logo root, so sibling order draws the tint over
        // the background but under the logo; it starts fully transparent.
        GameObject flashObject = new GameObject("AssemblyFlash");
        flashObject.transform.SetParent(canvasObject.transform, false);

        flashImage = flashObject.AddComponent<Image>();
        flashImage.color = new Color(0.20f, 0.48f, 1f, 0f);
        StretchFullScreen(flashImage.rectTransform);

        GameObject root = new GameObject("LogoRoot");
        root.transform.SetParent(canvasObject.transform, false);

        logoRoot = root.AddComponent<RectTransform>();
        logoRoot.anchorMin = new Vector2(0.5f, 0.5f);
        logoRoot.anchorMax = new Vector2(0.5f, 0.5f);
        logoRoot.pivot = new Vector2(0.5f, 0.5f);
        logoRoot.anchoredPosition = Vector2.zero;
        logoRoot.sizeDelta = new Vector2(logoSize, logoSize);

        CreateLogoPieces();
    }

    private void CreateLogoPieces()
    {
        pieces = new LogoPiece[4];

        // Each piece shows one quarter of the sprite and rests a quarter of logoSize from centre,
        // which tiles the quarters back into the whole logo; offsets and rotation signs differ per
        // corner so pieces arrive from different directions.
        CreatePiece(
            0,
            "TopLeft",
            new Rect(0f, 0.5f, 0.5f, 0.5f),
            new Vector2(-logoSize * 0.25f, logoSize * 0.25f),
            new Vector2(-pieceTravelDistance, pieceTravelDistance * 0.65f),
            pieceStartRotation
        );

        CreatePiece(
            1,
            "TopRight",
            new Rect(0.5f, 0.5f, 0.5f, 0.5f),
            new Vector2(logoSize * 0.25f, logoSize * 0.25f),
            new Vector2(pieceTravelDistance, pieceTravelDistance),
            -pieceStartRotation
        );

        CreatePiece(
            2,
            "BottomLeft",
            new Rect(0f, 0f, 0.5f, 0.5f),
            new Vector2(-logoSize * 0.25f, -logoSize * 0.25f),
            new Vector2(-pieceTravelDistance, -pieceTravelDistance),
            -pieceStartRotation
        );

        CreatePiece(
            3,
            "BottomRight",
            new Rect(0.5f, 0f, 0.5f, 0.5f),
            new Vector2(logoSize * 0.25f, -logoSize * 0.25f),
            new Vector2(pieceTravelDistance, -pieceTravelDistance * 0.65f),
            pieceStartRotation
        );
    }

    private void CreatePiece(
        int index,
        string pieceName,
        Rect localUvRect,
        Vector2 finalPosition,
        Vector2 travelOffset,
        float rotation)
    {
        GameObject pieceObject = new GameObject(pieceName);
        pieceObject.transform.SetParent(logoRoot, false);

        // RawImage crops through uvRect, letting each piece show only its quarter of the sprite.
        RawImage image = pieceObject.AddComponent<RawImage>();
        image.texture = hyperLapLogo != null ? hyperLapLogo.texture : null;
        image.color = new Color(1f, 1f, 1f, 0f);
        image.raycastTarget = false;

        RectTransform rect = image.rectTransform;
        rect.anchorMin = new Vector2(0.5f, 0.5f);
        rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.sizeDelta = new Vector2(logoSize * 0.5f, logoSize * 0.5f);

        Rect spriteUv = GetSpriteUvRect();

        // Maps the piece's quarter, given in 0..1 of the sprite, into texture UV space: for a
        // sprite with spriteUv (0.25, 0, 0.5, 0.5) the top-right piece gets x = 0.25 + 0.5 * 0.5 =
        // 0.5 and width 0.25.
        image.uvRect = new Rect(
            spriteUv.x + localUvRect.x * spriteUv.width,
            spriteUv.y + localUvRect.y * spriteUv.height,
            localUvRect.width * spriteUv.width,
            localUvRect.height * spriteUv.height
        );

        LogoPiece piece = new LogoPiece();
        piece.rect = rect;
        piece.image = image;
        piece.finalPosition = finalPosition;
        piece.startPosition = finalPosition + travelOffset;
        piece.startRotation = rotation;

        rect.anchoredPosition = piece.startPosition;
        rect.localRotation = Quaternion.Euler(0f, 0f, rotation);

        pieces[index] = piece;
    }

    private System.Collections.IEnumerator ResolveLicenseAndLoadTarget()
    {
        EnsureLicenseManagerExists();

        LicenseManager licenseManager = LicenseManager.Instance;

        // If creating the manager still leaves Instance null, the license scene is loaded as a
        // fallback.
        if (licenseManager == null)
        {
            Debug.LogError("[Splash] LicenseManager could not be created.");
            targetSceneName = licenseSceneName;
            yield return StartCoroutine(LoadTargetSceneAdditive());
            yield break;
        }

        bool licenseValid = false;

        // The validation runs inside this coroutine and reports through the callback; licenseValid
        // stays false unless the callback sets it to true.
        yield return licenseManager.ValidateStoredLicense(result =>
        {
            licenseValid = result;
        });

        if (licenseValid)
        {
            targetSceneName = dashboardSceneName;
            Debug.Log("[Splash] Stored license valid. Opening Dashboard.");
        }
        else
        {
            targetSceneName = licenseSceneName;
            Debug.Log("[Splash] License activation required. Opening LicenseScene.");
        }

        yield return StartCoroutine(LoadTargetSceneAdditive());
    }

    /// <summary>
    /// Adds a LicenseManager on a new object only when no instance is registered, so an existing
    /// one is reused.
    /// </summary>
    private void EnsureLicenseManagerExists()
    {
        if (LicenseManager.Instance != null)
        {
            return;
        }

        GameObject licenseObject = new GameObject("LicenseSystem");
        licenseObject.AddComponent<LicenseManager>();
    }

    private System.Collections.IEnumerator LoadTargetSceneAdditive()
    {
        if (string.IsNullOrWhiteSpace(targetSceneName))
        {
            Debug.LogError("[Splash] Target scene name is empty.");
            yield break;
        }

        // Additive loading keeps the splash scene loaded so the overlay can cover the target scene
        // and fade out over it.
        targetLoadOperation = SceneManager.LoadSceneAsync(targetSceneName, LoadSceneMode.Additive);

        if (targetLoadOperation == null)
        {
            Debug.LogError("[Splash] Could not start loading scene: " + targetSceneName);
            yield break;
        }

        targetLoadOperation.allowSceneActivation = true;

        while (!targetLoadOperation.isDone)
        {
            yield return null;
        }

        targetScene = SceneManager.GetSceneByName(targetSceneName);

        if (!targetScene.IsValid() || !targetScene.isLoaded)
        {
            Debug.LogError("[Splash] Target scene loaded but could not be found: " + targetSceneName);
            yield break;
        }

        // Making the target active means objects created without an explicit scene go into it
        // rather than into the splash scene.
        SceneManager.SetActiveScene(targetScene);

        // Lets the target scene run three frames of updates before the flag allows the fade to
        // begin.
        yield return null;
        yield return null;
        yield return null;

        targetSceneReady = true;
    }

    private System.Collections.IEnumerator PlaySplashSequence()
    {
        // Without the logo the pieces stay blank; the sequence still runs so the splash fades out.
        if (hyperLapLogo == null)
        {
            Debug.LogError("[Splash] HyperLap logo is missing.");
        }

        yield return new WaitForSecondsRealtime(startDelay);

        float elapsed = 0f;

        while (elapsed < assembleDuration)
        {
            elapsed += Time.unscaledDeltaTime;

            float t = Mathf.Clamp01(elapsed / assembleDuration);
            // Cubic ease-out: t 0.5 gives 1 - 0.5^3 = 0.875, so pieces cover most of their path
            // early and slow as they land.
            float eased = 1f - Mathf.Pow(1f - t, 3f);

            foreach (LogoPiece piece in pieces)
            {
                piece.rect.anchoredPosition = Vector2.LerpUnclamped(
                    piece.startPosition,
                    piece.finalPosition,
                    eased
                );

                float rotation = Mathf.Lerp(piece.startRotation, 0f, eased);
                piece.rect.localRotation = Quaternion.Euler(0f, 0f, rotation);

                Color color = piece.image.color;
                // Alpha reaches 1 once t is at least 1/2.8, about 0.36, so with 1.05 s the pieces
                // are opaque after about 0.375 s while still moving.
                color.a = Mathf.Clamp01(t * 2.8f);
                piece.image.color = color;
            }

            logoRoot.localScale = Vector3.one * Mathf.Lerp(0.92f, assemblyOvershoot, eased);

            yield return null;
        }

        // Sets exact rest poses, full alpha and the overshoot scale; this also covers an
        // assembleDuration of zero or less, when the loop above never runs.
        SnapPiecesToFinalPosition();
        yield return StartCoroutine(PlayAssemblyFlash());

        elapsed = 0f;

        while (elapsed < settleDuration)
        {
            elapsed += Time.unscaledDeltaTime;

            float t = Mathf.Clamp01(elapsed / settleDuration);
            float eased = Mathf.SmoothStep(0f, 1f, t);

            // With overshoot 1.035, t 0.5 gives SmoothStep 0.5 and a scale of 1.0175.
            logoRoot.localScale = Vector3.one * Mathf.Lerp(assemblyOvershoot, 1f, eased);

            yield return null;
        }

        logoRoot.localScale = Vector3.one;

        yield return new WaitForSecondsRealtime(holdDuration);

        // The fade does not start until the target scene reports ready, however long loading takes
        // past the hold.
        while (!targetSceneReady)
        {
            yield return null;
        }

        yield return null;

        elapsed = 0f;

        while (elapsed < crossFadeDuration)
        {
            elapsed += Time.unscaledDeltaTime;

            float t = Mathf.Clamp01(elapsed / crossFadeDuration);
            float eased = Mathf.SmoothStep(0f, 1f, t);

            // The canvas goes from alpha 1 to 0 while the logo grows to 1.04, revealing the
            // already active target scene.
            canvasGroup.alpha = 1f - eased;
            logoRoot.localScale = Vector3.one * Mathf.Lerp(1f, 1.04f, eased);

            yield return null;
        }

        canvasGroup.alpha = 0f;

        // Unloading the scene this controller belongs to destroys the controller along with it.
        Scene splashScene = gameObject.scene;

        if (splashScene.IsValid() && splashScene.isLoaded)
        {
            AsyncOperation unload = SceneManager.UnloadSceneAsync(splashScene);

            if (unload != null)
            {
                while (!unload.isDone)
                {
                    yield return null;
                }
            }
        }
    }

    private System.Collections.IEnumerator PlayAssemblyFlash()
    {
        if (flashImage == null)
        {
            yield break;
        }

        float fadeOutDuration = 0.16f;
        // Ramps up to 0.13 alpha over 'fadeInDuration' (0.055 s), then fades out over
        // 'fadeOutDuration' (0.16 s), about 0.215 s in total.
        float fadeInDuration = 0.055f;

        float elapsed = 0f;

        // If a single frame is longer than fadeInDuration, t clamps to 1 and the peak alpha is
        // reached in that frame.
        while (elapsed < fadeInDuration)
        {
            elapsed += Time.unscaledDeltaTime;

            float t = Mathf.Clamp01(elapsed / fadeInDuration);
            Color color = flashImage.color;
            color.a = Mathf.Lerp(0f, 0.13f, t);
            flashImage.color = color;

            yield return null;
        }

        elapsed = 0f;

        while (elapsed < fadeOutDuration)
        {
            elapsed += Time.unscaledDeltaTime;

            float t = Mathf.Clamp01(elapsed / fadeOutDuration);
            Color color = flashImage.color;
            color.a = Mathf.Lerp(0.13f, 0f, t);
            flashImage.color = color;

            yield return null;
        }

        // Guarantees the tint ends fully transparent however the fade-out loop finished.
        Color finalColor = flashImage.color;
        finalColor.a = 0f;
        flashImage.color = finalColor;
    }

    private void SnapPiecesToFinalPosition()
    {
        for (int i = 0; i < pieces.Length; i++)
        {
            LogoPiece piece = pieces[i];

            piece.rect.anchoredPosition = piece.finalPosition;
            piece.rect.localRotation = Quaternion.identity;

            Color color = piece.image.color;
            color.a = 1f;
            piece.image.color = color;
        }

        // Leaves the root at the overshoot scale that the settle phase starts from.
        logoRoot.localScale = Vector3.one * assemblyOvershoot;
    }

    private Rect GetSpriteUvRect()
    {
        // Without a sprite or texture the full 0..1 range is used, so CreatePiece's mapping
        // reduces to the local quarter rects.
        if (hyperLapLogo == null || hyperLapLogo.texture == null)
        {
            return new Rect(0f, 0f, 1f, 1f);
        }

        Texture2D texture = hyperLapLogo.texture;
        // textureRect is in pixels; dividing by the texture size gives normalised UVs, which
        // handles sprites packed into a larger texture.
        Rect rect = hyperLapLogo.textureRect;

        return new Rect(
            rect.x / texture.width,
            rect.y / texture.height,
            rect.width / texture.width,
            rect.height / texture.height
        );
    }

    private void StretchFullScreen(RectTransform rect)
    {
        // Anchoring to the parent's corners with zero offsets makes the rect fill the canvas at
        // any resolution.
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
    }

    /// <summary>
    /// Per-piece animation data holding start and final anchored positions and the starting z
    /// rotation; every piece ends at zero rotation.
    /// </summary>
    private class LogoPiece
    {
        public RectTransform rect;
        public RawImage image;
        public Vector2 finalPosition;
        public Vector2 startPosition;
        public float startRotation;
    }
}
