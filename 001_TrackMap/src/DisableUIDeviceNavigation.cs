/*
 * Stops UI Toolkit navigation-move events at the root of a UIDocument, so directional navigation
 * never reaches the document's elements. If the UIDocument is not assigned, it is looked up on the
 * same GameObject. The handler is added in OnEnable and removed in OnDisable, so it is active only
 * while this component is enabled.
 */
using UnityEngine;
using UnityEngine.UIElements;

public class DisableUIDeviceNavigation : MonoBehaviour
{
    [SerializeField] private UIDocument uiDocument;

    private void Awake()
    {
        if (uiDocument == null)
        {
            uiDocument = GetComponent<UIDocument>();
        }
    }

    private void OnEnable()
    {
        if (uiDocument == null)
        {
            uiDocument = GetComponent<UIDocument>();
        }

        if (uiDocument == null)
        {
            Debug.LogWarning("[UI Navigation] UIDocument not found.");
            return;
        }

        VisualElement root = uiDocument.rootVisualElement;

        if (root == null)
        {
            return;
        }

        // TrickleDown makes the root handle the event before it reaches the target element.
        // UnregisterCallback in OnDisable must pass the same phase, or the handler stays
        // registered.
        root.RegisterCallback<NavigationMoveEvent>(
            BlockNavigationMove,
            TrickleDown.TrickleDown
        );
    }

    private void OnDisable()
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null)
        {
            return;
        }

        uiDocument.rootVisualElement.UnregisterCallback<NavigationMoveEvent>(
            BlockNavigationMove,
            TrickleDown.TrickleDown
        );
    }

    private void BlockNavigationMove(NavigationMoveEvent evt)
    {
        // StopImmediatePropagation also skips any other handlers already registered on the root,
        // not only handlers on elements further down.
        evt.StopImmediatePropagation();
    }
}
