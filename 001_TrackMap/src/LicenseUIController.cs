/*
 * Runs the license activation screen, which is built with UI Toolkit. After a successful
 * activation it plays a uGUI logo-assembly overlay while the dashboard scene loads additively.
 * OnEnable finds the named elements, wires the buttons and shows the license manager's current
 * state. The activate button starts ActivateRoutine, which waits for the license manager and then
 * hands off to the transition coroutine. That coroutine builds a full-screen overlay and preloads
 * the dashboard with activation held back. It then animates four logo quarters into place,
 * activates the dashboard, hides this UI, fades the overlay out and unloads the scene this object
 * lives in.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.UIElements;
using Button = UnityEngine.UIElements.Button;
using Image = UnityEngine.UI.Image;

public class LicenseUIController : MonoBehaviour
{
    /// <summary>
    /// The transition passes this name to SceneManager.LoadSceneAsync and GetSceneByName. A blank
    /// value stops the transition with an error and re-enables the controls.
    /// </summary>
    [Header("Scene")]
    [SerializeField] private string dashboardSceneName = "Dashboard";

    /// <summary>
    /// Both links are opened with Application.OpenURL. Leaving one blank makes its button do
    /// nothing.
    /// </summary>
    [Header("Links")]
    [SerializeField] private string accountUrl = "https://hyperlap.example/hyperlap-test/account.php";
    [SerializeField] private string licenseHelpUrl = "https://hyperlap.example/hyperlap-test/pricing.php#license-activation";

    /// <summary>
    /// All durations below are in seconds of unscaled time, so the animations still run if
    /// Time.timeScale is zero.
    /// </summary>
    [Header("HyperLap Transition")]
    [Tooltip("Gebruik hier dezelfde transparante HyperLapIconTrans sprite.")]
    [SerializeField] private Sprite hyperLapLogo;
    /// <summary>
    /// Side of the assembled logo in canvas units at the 1920x1080 reference resolution. Each
    /// quarter is half of it: 520 gives 260-unit pieces whose centres end at (±130, ±130).
    /// </summary>
    [SerializeField] private float logoSize = 520f;
    [SerializeField] private float transitionFadeInDuration = 0.25f;
    [SerializeField] private float assembleDuration = 1.05f;
    [SerializeField] private float settleDuration = 0.22f;
    [SerializeField] private float holdDuration = 0.55f;
    [SerializeField] private float crossFadeDuration = 1.0f;
    /// <summary>
    /// How far each quarter starts from its resting place. TopLeft and BottomRight use 0.65 of it
    /// vertically. With 520 and 360, TopLeft starts at (-130-360, 130+234) = (-490, 364).
    /// </summary>
    [SerializeField] private float pieceTravelDistance = 360f;
    /// <summary>
    /// Starting tilt in degrees. Opposite corners share a sign and neighbouring corners have
    /// opposite signs. All of them ease to zero.
    /// </summary>
    [SerializeField] private float pieceStartRotation = 9f;
    /// <summary>
    /// Scale the logo root reaches when the pieces meet, before it settles back to 1. The assembly
    /// starts from a scale of 0.92.
    /// </summary>
    [SerializeField] private float assemblyOvershoot = 1.035f;
    [SerializeField] private Color transitionBackgroundColor = new Color(0.004f, 0.006f, 0.010f, 1f);

    /// <summary>
    /// How long the success message stays visible before the transition starts.
    /// </summary>
    [Header("Activation")]
    [SerializeField] private float successDelay = 0.35f;

    private UIDocument uiDocument;
    private VisualElement root;
    private TextField licenseKeyField;
    private Button activateButton;
    private Button accountButton;
    private Button helpButton;
    private Button quitButton;
    private Label statusLabel;
    private Label deviceLabel;
    private VisualElement statusBox;

    /// <summary>
    /// HandleActivateClicked ignores clicks while either flag is set. activationRunning is cleared
    /// only on failure paths. transitionRunning covers the whole transition.
    /// </summary>
    private bool activationRunning;
    private bool transitionRunning;

    /// <summary>
    /// Overlay objects built by CreateTransitionOverlay. They exist only after a transition has
    /// begun.
    /// </summary>
    private Canvas transitionCanvas;
    private CanvasGroup transitionCanvasGroup;
    private RectTransform logoRoot;
    private Image flashImage;
    /// <summary>
    /// Four logo quarters, indexed 0 TopLeft, 1 TopRight, 2 BottomLeft, 3 BottomRight.
    /// </summary>
    private LogoPiece[] pieces;

    private void OnEnable()
    {
        // Everything below depends on the UIDocument on this same GameObject. Without it the
        // screen stays inert and only an error is logged.
        uiDocument = GetComponent<UIDocument>();

        if (uiDocument == null || uiDocument.rootVisualElement == null)
        {
            Debug.LogError("[LicenseUI] UIDocument/rootVisualElement missing.");
            return;
        }

        root = uiDocument.rootVisualElement;
        // Restores full opacity, because a finished transition sets it to 0.
        root.style.opacity = 1f;

        FindUIElements();

        if (quitButton != null)
        {
            // Removing before adding leaves exactly one subscription, however many times OnEnable
            // runs.
            quitButton.clicked -= HandleQuitClicked;
            quitButton.clicked += HandleQuitClicked;
        }

        // Order matters. SetupUI and RegisterEvents use the references FindUIElements just filled,
        // and RefreshState then writes into the status label and box.
        SetupUI();
        RegisterEvents();
        RefreshState();
    }

    private void OnDisable()
    {
        UnregisterEvents();
    }

    private void FindUIElements()
    {
        // Each query returns null when no element has that name and type, and every later use
        // checks for null.
        if (root == null)
        {
            return;
        }

        licenseKeyField = root.Q<TextField>("LicenseKeyField");
        activateButton = root.Q<Button>("ActivateButton");
        accountButton = root.Q<Button>("AccountButton");
        helpButton = root.Q<Button>("HelpButton");
        quitButton = root.Q<Button>("ButtonQuitApplication");
        statusLabel = root.Q<Label>("LicenseStatusLabel");
        deviceLabel = root.Q<Label>("DeviceNameLabel");
        statusBox = root.Q<VisualElement>("LicenseStatusBox");
    }

    private void SetupUI()
    {
        if (licenseKeyField != null)
        {
            // The key is shown in plain text and capped at 128 characters.
            licenseKeyField.isPasswordField = false;
            licenseKeyField.maxLength = 128;
        }

        if (deviceLabel != null)
        {
            deviceLabel.text = "Device: " + DeviceIdentity.GetDeviceName();
        }
    }

    /// <summary>
    /// Subscribes the three buttons other than quit, which OnEnable wires separately.
    /// </summary>
    private void RegisterEvents()
    {
        if (activateButton != null)
        {
            activateButton.clicked += HandleActivateClicked;
        }

        if (accountButton != null)
        {
            accountButton.clicked += HandleAccountClicked;
        }

        if (helpButton != null)
        {
            helpButton.clicked += HandleHelpClicked;
        }
    }

    /// <summary>
    /// Undoes every subscription made in OnEnable and RegisterEvents, so a disabled screen no
    /// longer reacts to clicks.
    /// </summary>
    private void UnregisterEvents()
    {
        if (quitButton != null)
        {
            quitButton.clicked -= HandleQuitClicked;
        }

        if (activateButton != null)
        {
            activateButton.clicked -= HandleActivateClicked;
        }

        if (accountButton != null)
        {
            accountButton.clicked -= HandleAccountClicked;
        }

        if (helpButton != null)
        {
            helpButton.clicked -= HandleHelpClicked;
        }
    }

    private void HandleQuitClicked()
    {
        Application.Quit();
    }

    private void HandleActivateClicked()
    {
        // Keeps a second click from starting another activation or transition while one is in
        // progress.
        if (activationRunning || transitionRunning)
        {
            return;
        }

        if (LicenseManager.Instance == null)
        {
            ShowStatus("License system is not available.", true);
            return;
        }

        // A missing key field sends an empty string, and the license manager decides whether that
        // is acceptable.
        string key = licenseKeyField != null ? licenseKeyField.value : "";
        StartCoroutine(ActivateRoutine(key));
    }

    private IEnumerator ActivateRoutine(string key)
    {
        activationRunning = true;
        // The controls stay locked after success as well, because the screen is about to be
        // replaced.
        SetControlsEnabled(false);
        ShowStatus("Connecting to HyperLap license server...", false);

        bool success = false;

        // ActivateLicense is yielded as a nested step. Its callback stores the outcome in the
        // captured local success.
        yield return LicenseManager.Instance.ActivateLicense(key, result =>
        {
            success = result;
        });

        // Runs whatever the outcome, so a failure shows the manager's own message and error
        // styling.
        RefreshState();

        if (!success)
        {
            activationRunning = false;
            SetControlsEnabled(true);
            yield break;
        }

        ShowStatus("Activated. Starting HyperLap...", false);
        // A realtime wait, so the delay holds even when time is scaled.
        yield return new WaitForSecondsRealtime(successDelay);
        yield return StartCoroutine(PlayHyperLapTransition());
    }

    private IEnumerator PlayHyperLapTransition()
    {
        // Blocks re-entry. Each failure path below clears this flag and activationRunning and
        // unlocks the controls so the user can retry.
        if (transitionRunning)
        {
            yield break;
        }

        transitionRunning = true;

        if (hyperLapLogo == null)
        {
            Debug.LogError("[LicenseUI] HyperLap transition logo is missing.");
            transitionRunning = false;
            activationRunning = false;
            SetControlsEnabled(true);
            yield break;
        }

        if (string.IsNullOrWhiteSpace(dashboardSceneName))
        {
            Debug.LogError("[LicenseUI] Dashboard Scene Name is empty.");
            transitionRunning = false;
            activationRunning = false;
            SetControlsEnabled(true);
            yield break;
        }

        CreateTransitionOverlay();

        // Additive loading keeps this scene and its UI alive while the logo animates.
        AsyncOperation dashboardLoadOperation = SceneManager.LoadSceneAsync(dashboardSceneName, LoadSceneMode.Additive);

        if (dashboardLoadOperation == null)
        {
            Debug.LogError("[LicenseUI] Could not start Dashboard preload.");
            transitionRunning = false;
            activationRunning = false;
            SetControlsEnabled(true);
            yield break;
        }

        // With activation held, Unity loads up to a progress of 0.9 and waits there, so the
        // dashboard cannot appear before the animation.
        dashboardLoadOperation.allowSceneActivation = false;

        float elapsed = 0f;
        transitionCanvasGroup.alpha = 0f;

        // SmoothStep fade-in. A duration of 0 skips the loop, and the line after it sets alpha to
        // 1 directly.
        while (elapsed < transitionFadeInDuration)
        {
            elapsed += Time.unscaledDeltaTime;
            float normalized = Mathf.Clamp01(elapsed / transitionFadeInDuration);
            float eased = Mathf.SmoothStep(0f, 1f, normalized);
            transitionCanvasGroup.alpha = eased;
            yield return null;
        }

        transitionCanvasGroup.alpha = 1f;

        // The logo animates while the dashboard keeps loading in the background.
        yield return StartCoroutine(AnimateLogoAssembly());

        // 0.9 is where progress stops while activation is held, so this waits for the loading
        // itself to finish.
        while (dashboardLoadOperation.progress < 0.90f)
        {
            yield return null;
        }

        dashboardLoadOperation.allowSceneActivation = true;

        while (!dashboardLoadOperation.isDone)
        {
            yield return null;
        }

        // Looked up by name, because the load operation does not return the Scene.
        Scene dashboardScene = SceneManager.GetSceneByName(dashboardSceneName);

        if (!dashboardScene.IsValid() || !dashboardScene.isLoaded)
        {
            Debug.LogError("[LicenseUI] Dashboard scene could not be found after loading.");
            // The opaque overlay goes too, so the screen can be used again.
            Destroy(transitionCanvas.gameObject);
            transitionRunning = false;
            activationRunning = false;
            SetControlsEnabled(true);
            yield break;
        }

        // New GameObjects are created in the active scene, so the dashboard takes that role before
        // this scene is unloaded.
        SceneManager.SetActiveScene(dashboardScene);

        // Three frames pass with the opaque overlay still covering the screen while the newly
        // active scene runs.
        yield return null;

        yield return null;

        yield return null;

        // Hides the license UI under the overlay, so fading the overlay reveals the dashboard
        // rather than this screen.
        if (root != null)
        {
            root.style.opacity = 0f;
            root.style.display = DisplayStyle.None;
        }

        yield return null;

        // The assembled logo stays fully visible for holdDuration before fading.
        yield return new WaitForSecondsRealtime(holdDuration);

        elapsed = 0f;

        // Fades the overlay out while the logo grows from scale 1 to 1.04. At normalized 0.5
        // SmoothStep gives 0.5, so alpha is 0.5 and scale 1.02.
        while (elapsed < crossFadeDuration)
        {
            elapsed += Time.unscaledDeltaTime;
            float normalized = Mathf.Clamp01(elapsed / crossFadeDuration);
            float eased = Mathf.SmoothStep(0f, 1f, normalized);

            transitionCanvasGroup.alpha = 1f - eased;
            logoRoot.localScale = Vector3.one * Mathf.Lerp(1f, 1.04f, eased);

            yield return null;
        }

        transitionCanvasGroup.alpha = 0f;

        // gameObject.scene is the scene holding this controller. Unloading it destroys its
        // objects, this controller included.
        Scene loginScene = gameObject.scene;

        if (loginScene.IsValid() && loginScene.isLoaded)
        {
            AsyncOperation unloadOperation = SceneManager.UnloadSceneAsync(loginScene);

            if (unloadOperation != null)
            {
                while (!unloadOperation.isDone)
                {
                    yield return null;
                }
            }
        }
    }

    /// <summary>
    /// Builds a screen-space overlay canvas with a high sorting order, scaled against 1920x1080
    /// with width and height weighted equally. It blocks raycasts, so clicks cannot reach the
    /// screen beneath.
    /// </summary>
    private void CreateTransitionOverlay()
    {
        GameObject canvasObject = new GameObject("HyperLapLicenseTransition");

        transitionCanvas = canvasObject.AddComponent<Canvas>();
        transitionCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
        transitionCanvas.sortingOrder = 20000;

        CanvasScaler scaler = canvasObject.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        scaler.matchWidthOrHeight = 0.5f;

        canvasObject.AddComponent<GraphicRaycaster>();

        transitionCanvasGroup = canvasObject.AddComponent<CanvasGroup>();
        transitionCanvasGroup.alpha = 0f;
        transitionCanvasGroup.blocksRaycasts = true;
        transitionCanvasGroup.interactable = false;

        // Children draw in creation order: the opaque background, then the flash tint, then the
        // logo on top.
        GameObject backgroundObject = new GameObject("Background");
        backgroundObject.transform.SetParent(canvasObject.transform, false);

        Image background = backgroundObject.AddComponent<Image>();
        background.color = transitionBackgroundColor;
        background.raycastTarget = false;
        StretchFullScreen(background.rectTransform);

        GameObject flashObject = new GameObject("AssemblyFlash");
        flashObject.transform.SetParent(canvasObject.transform, false);

        flashImage = flashObject.AddComponent<Image>();
        // The flash starts fully transparent, and PlayAssemblyFlash only changes its alpha.
        flashImage.color = new Color(0.20f, 0.48f, 1f, 0f);
        flashImage.raycastTarget = false;
        StretchFullScreen(flashImage.rectTransform);

        GameObject rootObject = new GameObject("LogoRoot");
        rootObject.transform.SetParent(canvasObject.transform, false);
        // Centred square of logoSize that the four pieces are parented to, so scaling it scales
        // the whole logo.
        logoRoot = rootObject.AddComponent<RectTransform>();

        logoRoot.anchorMin = new Vector2(0.5f, 0.5f);
        logoRoot.anchorMax = new Vector2(0.5f, 0.5f);
        logoRoot.pivot = new Vector2(0.5f, 0.5f);
        logoRoot.anchoredPosition = Vector2.zero;
        logoRoot.sizeDelta = new Vector2(logoSize, logoSize);
        logoRoot.localScale = Vector3.one;

        CreateLogoPieces();
    }

    private void CreateLogoPieces()
    {
        // Each piece gets a quarter of the sprite's UV area and a resting centre a quarter of
        // logoSize from the middle. Its start offset points away from the centre.
        pieces = new LogoPiece[4];

        CreatePiece(
            0,
            "TopLeft",
            new Rect(0.00f, 0.50f, 0.50f, 0.50f),
            new Vector2(-logoSize * 0.25f, logoSize * 0.25f),
            new Vector2(-pieceTravelDistance, pieceTravelDistance * 0.65f),
            pieceStartRotation
        );

        CreatePiece(
            1,
            "TopRight",
            new Rect(0.50f, 0.50f, 0.50f, 0.50f),
            new Vector2(logoSize * 0.25f, logoSize * 0.25f),
            new Vector2(pieceTravelDistance, pieceTravelDistance),
            -pieceStartRotation
        );

        CreatePiece(
            2,
            "BottomLeft",
            new Rect(0.00f, 0.00f, 0.50f, 0.50f),
            new Vector2(-logoSize * 0.25f, -logoSize * 0.25f),
            new Vector2(-pieceTravelDistance, -pieceTravelDistance),
            -pieceStartRotation
        );

        CreatePiece(
            3,
            "BottomRight",
            new Rect(0.50f, 0.00f, 0.50f, 0.50f),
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

        // RawImage can show a sub-rectangle of a texture through uvRect, which is how one sprite
        // is cut into four.
        RawImage image = pieceObject.AddComponent<RawImage>();
        image.texture = hyperLapLogo.texture;
        // Pieces start invisible and fade in during assembly.
        image.color = new Color(1f, 1f, 1f, 0f);
        image.raycastTarget = false;

        RectTransform rect = image.rectTransform;
        rect.anchorMin = new Vector2(0.5f, 0.5f);
        rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.sizeDelta = new Vector2(logoSize * 0.50f, logoSize * 0.50f);

        Rect spriteUv = GetSpriteUvRect();

        // Maps the piece's 0..1 quarter into the sprite's area of its texture. For a 512-pixel
        // sprite at (0,0) in a 1024 texture, spriteUv is (0,0,0.5,0.5), and TopRight
        // (0.5,0.5,0.5,0.5) becomes (0.25,0.25,0.25,0.25).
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

        // Sets the spread-out start pose now, so the pieces are in place before the assembly loop
        // first runs.
        rect.anchoredPosition = piece.startPosition;
        rect.localRotation = Quaternion.Euler(0f, 0f, rotation);

        pieces[index] = piece;
    }

    private IEnumerator AnimateLogoAssembly()
    {
        float elapsed = 0f;

        while (elapsed < assembleDuration)
        {
            elapsed += Time.unscaledDeltaTime;
            float normalized = Mathf.Clamp01(elapsed / assembleDuration);
            // Cubic ease-out that moves fast first and slows near the end. Normalized 0.5 gives
            // 0.875.
            float eased = 1f - Mathf.Pow(1f - normalized, 3f);

            for (int i = 0; i < pieces.Length; i++)
            {
                LogoPiece piece = pieces[i];
                piece.rect.anchoredPosition = Vector2.LerpUnclamped(piece.startPosition, piece.finalPosition, eased);

                float rotation = Mathf.Lerp(piece.startRotation, 0f, eased);
                piece.rect.localRotation = Quaternion.Euler(0f, 0f, rotation);

                Color color = piece.image.color;
                // Opacity rises 2.8 times faster than time and reaches 1 at normalized 1/2.8 ≈
                // 0.36, about 0.37 s into a 1.05 s assembly.
                color.a = Mathf.Clamp01(normalized * 2.8f);
                piece.image.color = color;
            }

            // Scale grows from 0.92 to assemblyOvershoot as the pieces converge.
            logoRoot.localScale = Vector3.one * Mathf.Lerp(0.92f, assemblyOvershoot, eased);

            yield return null;
        }

        // Makes the final pose exact even when assembleDuration is 0 and the loop never runs.
        SnapPiecesToFinalPosition();

        yield return StartCoroutine(PlayAssemblyFlash());

        elapsed = 0f;

        // Eases the scale back from assemblyOvershoot to 1, for example from 1.035 down to 1.
        while (elapsed < settleDuration)
        {
            elapsed += Time.unscaledDeltaTime;
            float normalized = Mathf.Clamp01(elapsed / settleDuration);
            float eased = Mathf.SmoothStep(0f, 1f, normalized);

            logoRoot.localScale = Vector3.one * Mathf.Lerp(assemblyOvershoot, 1f, eased);

            yield return null;
        }

        logoRoot.localScale = Vector3.one;
    }

    private IEnumerator PlayAssemblyFlash()
    {
        if (flashImage == null)
        {
            yield break;
        }

        float elapsed = 0f;

        // The flash ramps up to alpha 0.13 over 0.055 s, then fades back to 0 over 0.16 s.
        while (elapsed < 0.055f)
        {
            elapsed += Time.unscaledDeltaTime;
            float normalized = Mathf.Clamp01(elapsed / 0.055f);

            Color color = flashImage.color;
            color.a = Mathf.Lerp(0f, 0.13f, normalized);
            flashImage.color = color;
            yield return null;
        }

        elapsed = 0f;

        while (elapsed < 0.16f)
        {
            elapsed += Time.unscaledDeltaTime;
            float normalized = Mathf.Clamp01(elapsed / 0.16f);

            Color color = flashImage.color;
            color.a = Mathf.Lerp(0.13f, 0f, normalized);
            flashImage.color = color;
            yield return null;
        }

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

        logoRoot.localScale = Vector3.one * assemblyOvershoot;
    }

    private Rect GetSpriteUvRect()
    {
        // Without a texture, the full 0..1 range is used.
        if (hyperLapLogo == null || hyperLapLogo.texture == null)
        {
            return new Rect(0f, 0f, 1f, 1f);
        }

        Texture2D texture = hyperLapLogo.texture;
        // textureRect is in texture pixels, and the texture may be an atlas. Dividing by the
        // texture size gives normalized UVs.
        Rect textureRect = hyperLapLogo.textureRect;

        return new Rect(
            textureRect.x / texture.width,
            textureRect.y / texture.height,
            textureRect.width / texture.width,
            textureRect.height / texture.height
        );
    }

    private void StretchFullScreen(RectTransform rect)
    {
        // Anchors at both corners with zero offsets, so the rect fills its parent.
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
    }

    private void HandleHelpClicked()
    {
        if (string.IsNullOrWhiteSpace(licenseHelpUrl))
        {
            return;
        }

        Application.OpenURL(licenseHelpUrl);
    }

    private void HandleAccountClicked()
    {
        if (string.IsNullOrWhiteSpace(accountUrl))
        {
            return;
        }

        Application.OpenURL(accountUrl);
    }

    private void RefreshState()
    {
        LicenseManager licenseManager = LicenseManager.Instance;

        if (licenseManager == null)
        {
            ShowStatus("License system is not available.", true);
            return;
        }

        // Only these five states get error styling. Every other state uses normal styling.
        bool isError =
            licenseManager.State == HyperLapLicenseState.Invalid ||
            licenseManager.State == HyperLapLicenseState.DeviceLimitReached ||
            licenseManager.State == HyperLapLicenseState.NetworkUnavailable ||
            licenseManager.State == HyperLapLicenseState.ServerUnavailable ||
            licenseManager.State == HyperLapLicenseState.InvalidServerResponse;

        // Falls back to a prompt when the manager has no message to show.
        string message = string.IsNullOrWhiteSpace(licenseManager.LastUserMessage)
            ? "Enter your HyperLap license key."
            : licenseManager.LastUserMessage;

        ShowStatus(message, isError);

        if (accountButton != null)
        {
            // The account button is hidden only in the device-limit state and shown in every other
            // state.
            accountButton.style.display = licenseManager.State == HyperLapLicenseState.DeviceLimitReached
                ? DisplayStyle.None
                : DisplayStyle.Flex;
        }
    }

    private void ShowStatus(string message, bool isError)
    {
        if (statusLabel != null)
        {
            statusLabel.text = message;
        }

        if (statusBox == null)
        {
            return;
        }

        // Both classes are removed first, so exactly one is present afterwards.
        statusBox.RemoveFromClassList("license-status-error");
        statusBox.RemoveFromClassList("license-status-normal");

        statusBox.AddToClassList(isError
            ? "license-status-error"
            : "license-status-normal");
    }

    private void SetControlsEnabled(bool enabled)
    {
        // Only the key field and the activate button are locked, so help, account and quit stay
        // usable during activation.
        licenseKeyField?.SetEnabled(enabled);
        activateButton?.SetEnabled(enabled);
    }

    /// <summary>
    /// Holds the start and end pose recorded by CreatePiece, which the assembly loop and
    /// SnapPiecesToFinalPosition read.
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
