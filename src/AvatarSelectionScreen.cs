/*
 * Builds an avatar picker entirely in code: a catalog view with a title, a current-selection
 * label, a hint and scrollable grids of cards grouped by category, plus a detail view with a name
 * panel, a close button and a confirm button. Both views sit under one root that starts hidden. In
 * Start the component subscribes to the GameManager singleton's state, selection and detail-toggle
 * events. The root is shown only in the AvatarSelection state, the two views swap by
 * IsAvatarDetailOpen, and card colors follow SelectedAvatarTheme. Button presses call back into
 * GameManager and never change the UI directly, so the screen updates only through those event
 * handlers.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class AvatarSelectionScreen : MonoBehaviour
{
    /// <summary>
    /// Assigned in Start. If no GameManager instance exists it stays null, both refresh methods
    /// return early, and OnDestroy skips unsubscribing.
    /// </summary>
    private GameManager manager;
    private GameObject root;
    private GameObject catalogRoot;
    private GameObject detailRoot;
    private Text selectedLabel;
    private Text detailNameText;
    /// <summary>
    /// Filled by BuildCategorySection so RefreshSelection can recolor cards. If a theme appears in
    /// two categories, the indexer overwrites the entry, so only the last card built for it is
    /// recolored.
    /// </summary>
    private readonly Dictionary<RunnerAvatarTheme, Image> cardImages = new Dictionary<RunnerAvatarTheme, Image>();

    private void Awake()
    {
        // Building in Awake guarantees root, selectedLabel and the other UI fields exist before
        // Start subscribes and calls the refresh methods, which dereference them.
        Build();
    }

    private void Start()
    {
        manager = GameManager.Instance;
        if (manager == null)
            return;

        manager.StateChanged += OnStateChanged;
        manager.AvatarSelectionChanged += OnAvatarSelectionChanged;
        manager.AvatarDetailToggled += OnAvatarDetailToggled;
        // Subscribing does not replay earlier changes, so the current state is applied once by
        // hand here.
        OnStateChanged(manager.CurrentState);
        // These run whatever the state is, so the label and card colors are already correct when
        // the root is later shown.
        RefreshSelection();
        RefreshView();
    }

    private void OnDestroy()
    {
        if (manager == null)
            return;

        // Without these removals the manager would keep invoking handlers on a destroyed component
        // whose UI objects are gone.
        manager.StateChanged -= OnStateChanged;
        manager.AvatarSelectionChanged -= OnAvatarSelectionChanged;
        manager.AvatarDetailToggled -= OnAvatarDetailToggled;
    }

    private void OnStateChanged(GameManager.GameState state)
    {
        // activeSelf reads the flag just set on the root itself, so a refresh runs only when this
        // screen is the active state.
        root.SetActive(state == GameManager.GameState.AvatarSelection);
        if (root.activeSelf)
        {
            RefreshSelection();
            RefreshView();
        }
    }

    /// <summary>
    /// The theme argument is not used; RefreshSelection reads SelectedAvatarTheme from the manager
    /// instead.
    /// </summary>
    private void OnAvatarSelectionChanged(RunnerAvatarTheme theme)
    {
        RefreshSelection();
    }

    /// <summary>
    /// The flag is not used; RefreshView reads IsAvatarDetailOpen from the manager.
    /// </summary>
    private void OnAvatarDetailToggled(bool open)
    {
        RefreshView();
    }

    private void Build()
    {
        root = UIFactory.CreateStretchedChild(transform, "Seleccion Root").gameObject;
        BuildCatalog();
        BuildDetail();
        root.SetActive(false);
    }

    private void BuildCatalog()
    {
        catalogRoot = UIFactory.CreateStretchedChild(root.transform, "Catalogo").gameObject;
        Image overlay = UIFactory.CreateFlatImage(catalogRoot.transform, "Velo", new Color(0f, 0f, 0f, 0.35f), false);
        UIFactory.Stretch(overlay.rectTransform);

        Text title = UIFactory.CreateText(catalogRoot.transform, "Titulo", "ELIGE TU AVATAR", 56, UITheme.TextMain, TextAnchor.MiddleCenter, true, true);
        UIFactory.SetAnchor(title.transform as RectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0.5f, 1f), new Vector2(-64f, 84f), new Vector2(0f, -28f));

        selectedLabel = UIFactory.CreateText(catalogRoot.transform, "Seleccionado", string.Empty, 32, UITheme.Gold, TextAnchor.MiddleCenter, true, true);
        UIFactory.SetAnchor(selectedLabel.transform as RectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0.5f, 1f), new Vector2(-64f, 52f), new Vector2(0f, -116f));

        Text hint = UIFactory.CreateText(catalogRoot.transform, "Ayuda", "Toca un avatar para verlo en grande. Luego confirma para entrar al estadio.", 26, UITheme.TextDim, TextAnchor.MiddleCenter, true, true);
        UIFactory.SetAnchor(hint.transform as RectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0.5f, 1f), new Vector2(-80f, 48f), new Vector2(0f, -168f));

        // Scroll: grilla por categoría, se desliza con el dedo
        BuildScrollableGrid();
    }

    private void BuildScrollableGrid()
    {
        Image scrollBg = UIFactory.CreatePanel(catalogRoot.transform, "Catalogo Scroll", UITheme.PanelSoft, true);
        RectTransform scrollBgRect = scrollBg.rectTransform;
        scrollBgRect.anchorMin = new Vector2(0f, 0f);
        scrollBgRect.anchorMax = new Vector2(1f, 1f);
        scrollBgRect.pivot = new Vector2(0.5f, 0.5f);
        // These insets keep the panel 32 units from each side and 48 from the bottom. The 228-unit
        // top inset leaves the band used by the title, selection label and hint.
        scrollBgRect.offsetMin = new Vector2(32f, 48f);
        scrollBgRect.offsetMax = new Vector2(-32f, -228f);

        ScrollRect scrollRect = scrollBg.gameObject.AddComponent<ScrollRect>();
        scrollRect.horizontal = false;
        scrollRect.vertical = true;
        scrollRect.movementType = ScrollRect.MovementType.Elastic;
        scrollRect.elasticity = 0.08f;
        scrollRect.inertia = true;
        scrollRect.decelerationRate = 0.12f;
        scrollRect.scrollSensitivity = 42f;

        RectTransform viewport = UIFactory.CreateStretchedChild(scrollBgRect, "Viewport");
        viewport.offsetMin = new Vector2(12f, 12f);
        viewport.offsetMax = new Vector2(-12f, -12f);

        Image viewportImg = viewport.gameObject.AddComponent<Image>();
        // The nearly invisible Image, with raycastTarget on, lets drags that start on empty
        // viewport space reach the ScrollRect. The RectMask2D clips cards that scroll past the
        // edges.
        viewportImg.color = new Color(0f, 0f, 0f, 0.01f);
        viewportImg.raycastTarget = true;
        viewport.gameObject.AddComponent<RectMask2D>();

        GameObject contentGo = new GameObject("Contenido", typeof(RectTransform));
        contentGo.transform.SetParent(viewport, false);

        RectTransform contentRect = contentGo.transform as RectTransform;
        // Anchored across the top with a top pivot, so the content grows downward from the
        // viewport's top edge. Its height comes from the ContentSizeFitter.
        contentRect.anchorMin = new Vector2(0f, 1f);
        contentRect.anchorMax = new Vector2(1f, 1f);
        contentRect.pivot = new Vector2(0.5f, 1f);
        contentRect.sizeDelta = new Vector2(0f, 0f);

        VerticalLayoutGroup contentLayout = contentGo.AddComponent<VerticalLayoutGroup>();
        contentLayout.padding = new RectOffset(20, 20, 20, 24);
        contentLayout.spacing = 16f;
        contentLayout.childAlignment = TextAnchor.UpperCenter;
        // Children are sized by the layout and stretched to full width but not height, so each
        // header and grid spans the content width at its preferred height.
        contentLayout.childControlWidth = true;
        contentLayout.childControlHeight = true;
        contentLayout.childForceExpandWidth = true;
        contentLayout.childForceExpandHeight = false;

        ContentSizeFitter contentFitter = contentGo.AddComponent<ContentSizeFitter>();
        // Preferred height is the children's heights plus 16 between each pair plus 44 of padding.
        // For example, two categories give four children, adding 3*16 + 44 = 92 units.
        contentFitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        contentFitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;

        scrollRect.viewport = viewport;
        scrollRect.content = contentRect;

        GameManager gm = GameManager.Instance;
        // This runs during Awake, before manager is set, so the singleton is read directly. If it
        // is null, no sections are built and nothing rebuilds them later.
        GameManager.AvatarCategory[] categories = gm != null ? gm.GetAvatarCategories() : new GameManager.AvatarCategory[0];

        foreach (GameManager.AvatarCategory category in categories)
            BuildCategorySection(contentRect, category);
    }

    private void BuildCategorySection(RectTransform parent, GameManager.AvatarCategory category)
    {
        Text header = UIFactory.CreateText(parent, "Categoria " + category.Title, category.Title, 30, UITheme.Amber, TextAnchor.MiddleLeft, true, false);
        LayoutElement headerLayout = header.gameObject.AddComponent<LayoutElement>();
        headerLayout.preferredHeight = 48f;
        headerLayout.minHeight = 48f;

        GameObject gridContainer = new GameObject("Grilla " + category.Title, typeof(RectTransform));
        gridContainer.transform.SetParent(parent, false);
        GridLayoutGroup gridLayout = gridContainer.AddComponent<GridLayoutGroup>();
        // Four fixed columns of 226-wide cells with 12 spacing make a row 4*226 + 3*12 = 940 wide.
        // Ten themes give 3 rows, so 3*96 + 2*12 = 312 units tall, and that preferred height feeds
        // the vertical layout.
        gridLayout.cellSize = new Vector2(226f, 96f);
        gridLayout.spacing = new Vector2(12f, 12f);
        gridLayout.startCorner = GridLayoutGroup.Corner.UpperLeft;
        gridLayout.startAxis = GridLayoutGroup.Axis.Horizontal;
        gridLayout.childAlignment = TextAnchor.UpperLeft;
        gridLayout.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
        gridLayout.constraintCount = 4;

        foreach (RunnerAvatarTheme avatarTheme in category.Themes)
        {
            // During the Awake-time build manager is still null, so the label comes from the
            // singleton, or from the enum name if there is none.
            string shortLabel = manager != null
                ? manager.GetAvatarThemeLabel(avatarTheme)
                : (GameManager.Instance != null ? GameManager.Instance.GetAvatarThemeLabel(avatarTheme) : avatarTheme.ToString());

            Button button = UIFactory.CreateButton(
                gridContainer.transform,
                $"Avatar {avatarTheme}",
                shortLabel,
                UITheme.CardNormal,
                28,
                () => OnCardPressed(avatarTheme));

            cardImages[avatarTheme] = button.GetComponent<Image>();
        }
    }

    private void BuildDetail()
    {
        detailRoot = UIFactory.CreateStretchedChild(root.transform, "Detalle").gameObject;

        Button backButton = UIFactory.CreateButton(detailRoot.transform, "Cerrar", "X", UITheme.ButtonNeutral, 44, OnClosePressed);
        UIFactory.SetAnchor(backButton.transform as RectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(110f, 110f), new Vector2(-28f, -28f));

        Image nameBg = UIFactory.CreatePanel(detailRoot.transform, "Nombre Panel", UITheme.PanelDark, false);
        UIFactory.SetAnchor(nameBg.rectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(640f, 100f), new Vector2(0f, 320f));

        detailNameText = UIFactory.CreateText(nameBg.transform, "Nombre", string.Empty, 42, UITheme.Gold, TextAnchor.MiddleCenter, true, true);
        UIFactory.Stretch(detailNameText.transform as RectTransform);

        Text hint = UIFactory.CreateText(detailRoot.transform, "Ayuda", "Vista previa del avatar seleccionado", 26, UITheme.TextDim, TextAnchor.MiddleCenter, true, true);
        UIFactory.SetAnchor(hint.transform as RectTransform, new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0.5f, 0f), new Vector2(-80f, 44f), new Vector2(0f, 266f));

        Button confirm = UIFactory.CreateButton(detailRoot.transform, "Confirmar", "CONFIRMAR Y ENTRAR", UITheme.ButtonConfirm, 42, OnConfirmPressed);
        UIFactory.SetAnchor(confirm.transform as RectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(720f, 132f), new Vector2(0f, 96f));

        // The detail view starts hidden. RefreshView toggles it against the catalog from then on.
        detailRoot.SetActive(false);
    }

    private void RefreshView()
    {
        if (manager == null)
            return;

        bool detailOpen = manager.IsAvatarDetailOpen;
        // The catalog and detail views are mutually exclusive, and both follow the manager's flag.
        catalogRoot.SetActive(!detailOpen);
        detailRoot.SetActive(detailOpen);

        if (detailOpen)
            detailNameText.text = manager.GetAvatarThemeLabel(manager.SelectedAvatarTheme);
    }

    private void RefreshSelection()
    {
        if (manager == null)
            return;

        RunnerAvatarTheme selected = manager.SelectedAvatarTheme;
        selectedLabel.text = "Seleccionado: " + manager.GetAvatarThemeLabel(selected);

        foreach (KeyValuePair<RunnerAvatarTheme, Image> pair in cardImages)
        {
            // A destroyed Unity Image compares equal to null, so cards removed from the hierarchy
            // are skipped.
            if (pair.Value == null)
                continue;

            pair.Value.color = pair.Key == selected ? UITheme.CardSelected : UITheme.CardNormal;
        }
    }

    private void OnCardPressed(RunnerAvatarTheme theme)
    {
        // Only forwards the request. The detail view appears once the manager raises
        // AvatarDetailToggled and RefreshView runs.
        GameManager.Instance?.OpenAvatarDetail(theme);
    }

    private void OnClosePressed()
    {
        GameManager.Instance?.CloseAvatarDetail();
    }

    private void OnConfirmPressed()
    {
        GameManager.Instance?.ConfirmAvatarSelection();
    }
}
