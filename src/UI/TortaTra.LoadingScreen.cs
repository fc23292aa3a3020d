using System;
using System.Text;
using TortaTra.Config;
using TortaTra.Core;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Component = UnityEngine.Component;
using Object = UnityEngine.Object;

namespace TortaTra.UI
{
    // Lays our own picture, logo and loading sign over Valheim's loading screen while it is shown.
    // It is built into the game's own loading screen, right above the game's picture, and follows
    // that screen's place and size.
    internal static class LoadingScreen
    {
        /// <summary>
        /// The hud our layer was built for; a new Hud instance makes Tick build again, and a failed
        /// build is not retried for the same hud.
        /// </summary>
        private static Hud _builtFor;
        private static RectTransform _root;

        private const string BackgroundFile = "loading_background.jpg";
        private const string LogoFile = "loading_logo.png";
        private const string SpinnerFile = "loading_spinner.png";
        private static RectTransform _background;
        private static RectTransform _logo;
        private static CanvasGroup _logoFade;
        private static Sprite _backgroundSprite;
        private static Sprite _logoSprite;

        // The sign's size and margin as a share of the screen's height, used when the game's own
        // spinner is not found.
        private const float SpinnerSize = 0.045f;
        private const float SpinnerMargin = 0.02f;
        private const float SpinnerSeconds = 2f;

        // The tips, shown in turn in place of the game's own tip line.
        private static readonly string[] Hints =
        {
            "<b>BUGS?</b>  forum.modmaker.example",
            "<b>IDEAS?</b>  forum.modmaker.example",
        };
        /// <summary>
        /// One text per tip; the count has to match Hints, since a tip's index picks its line and
        /// the next one in turn.
        /// </summary>
        private static readonly TMP_Text[] HintTexts = new TMP_Text[2];
        private static TMP_Text _version;
        /// <summary>
        /// Negative until a size is set, so the first measured height always differs and is
        /// written.
        /// </summary>
        private static float _versionSize = -1f;
        private const float VersionShare = 0.016f;
        private static Sprite _spinnerSprite;
        private static RectTransform _spinner;
        private static TMP_Text _spinnerText;

        // The word below the sign; its size is a share of the sign's.
        private const float SpinnerTextShare = 0.36f;
        private static float _spinnerTextWidth;
        /// <summary>
        /// Minus one so the first frame always measures the word, whatever the language version is.
        /// </summary>
        private static int _spinnerLanguage = -1;
        private static float _spinnerMeasuredFor = -1f;

        // What the game put on the screen, written to the log once so an unknown game version can be
        // adjusted from a log alone.
        private static bool _described;
        /// <summary>
        /// Negative while our layer is hidden; the first shown frame stores the time, and every
        /// animation runs from it.
        /// </summary>
        private static float _shownSince = -1f;

        // How far the game's top and bottom fades stay visible while ours is shown.
        private const float FadeStrength = 0.6f;

        // The game's own spinner and logo, hidden with a canvas group each while ours is shown, and
        // the game's top and bottom fades, found by name and dimmed the same way. A group keeps the
        // objects' own color, layout and sizes.
        private static UnityEngine.UI.Image _gameSpinner;
        private static CanvasGroup _gameSpinnerGroup;
        private static readonly string[] FadeNames =
        {
            "TopFade", "BottomFade",
        };
        private static readonly CanvasGroup[] Fades = new CanvasGroup[2];
        private static CanvasGroup _gameLogoGroup;
        private const string GameLogoName = "Logotype";
        private static readonly AccessTools.FieldRef<LoadingIndicator, UnityEngine.UI.Image> SpinnerOf =
            AccessTools.FieldRefAccess<LoadingIndicator, UnityEngine.UI.Image>("m_spinner");

        // Runs every time the game updates its black screen; our layer is shown while the game's
        // loading progress is.
        [HarmonyPatch(typeof(Hud), nameof(Hud.UpdateBlackScreen))]
        private static class ShowPatch
        {
            private static void Postfix(Hud __instance)
            {
                Tick(__instance);
            }
        }

        private static void Tick(Hud hud)
        {
            // Without the game's progress object there is nothing to follow, so nothing is built
            // or shown.
            if (hud == null || hud.m_loadingProgress == null) return;
            // A missing setting counts as enabled.
            bool enabled = Cfg.LoadingScreen == null || Cfg.LoadingScreen.Value;
            // When turned off before the first build, nothing is built; once built, the layer
            // stays and is only hidden.
            if (_builtFor != hud && (!enabled || !Build(hud))) return;
            if (_root == null) return;
            bool show = enabled && hud.m_loadingProgress.activeInHierarchy;
            if (_root.gameObject.activeSelf != show) _root.gameObject.SetActive(show);
            // Only written when it differs, so the game's tip line is toggled once per change and
            // not every frame.
            if (hud.m_loadingTip != null && hud.m_loadingTip.enabled == show) hud.m_loadingTip.enabled = !show;

            // The game's spinner and logo are hidden while ours is shown, its fades dimmed.
            float gameAlpha = show ? 0f : 1f;
            // The game's spinner is only hidden when ours exists; without our sign the game's
            // keeps turning.
            if (_spinner != null && _gameSpinnerGroup != null && !Mathf.Approximately(_gameSpinnerGroup.alpha, gameAlpha))
                _gameSpinnerGroup.alpha = gameAlpha;
            if (_gameLogoGroup != null && !Mathf.Approximately(_gameLogoGroup.alpha, gameAlpha))
                _gameLogoGroup.alpha = gameAlpha;
            float fade = show ? FadeStrength : 1f;
            foreach (CanvasGroup fadeGroup in Fades)
                if (fadeGroup != null && !Mathf.Approximately(fadeGroup.alpha, fade))
                    fadeGroup.alpha = fade;
            if (!show)
            {
                // Resetting lets the logo fade and the zoom start over the next time the screen
                // shows.
                _shownSince = -1f;
                return;
            }

            float now = Time.unscaledTime;
            if (_shownSince < 0f)
            {
                _shownSince = now;
                Describe(hud);
            }
            Animate(hud, now - _shownSince);
        }

        private static void Animate(Hud hud, float since)
        {
            // The layer follows the game's loading screen.
            RectTransform gameScreen = hud.m_loadingScreen.transform as RectTransform;
            if (gameScreen != null) Follow(_root, gameScreen);
            Vector2 size = _root.rect.size;

            // The picture covers the whole layer; it is enlarged and cropped, never distorted,
            // and slowly zooms in and out around its centre.
            const float Zoom = 0.05f;
            const float ZoomSeconds = 40f;
            if (_background != null && _backgroundSprite != null)
            {
                // Sprite width over height; a 1920x1080 picture gives 1.78.
                float wider = _backgroundSprite.rect.width / _backgroundSprite.rect.height;
                // A screen wider than the picture takes the screen's width and crops top and
                // bottom; otherwise the height fills and the sides are cropped. A 4:3 screen of
                // 1024x768 with a 1.78 picture gets 1365x768.
                Vector2 covering = size.x / size.y > wider
                    ? new Vector2(size.x, size.x / wider)
                    : new Vector2(size.y * wider, size.y);
                _background.sizeDelta = covering;
                // Runs from 0 to 1 and back over 40 seconds, starting at rest; the picture grows
                // at most 5 percent.
                float ease = 0.5f - 0.5f * Mathf.Cos(2f * Mathf.PI * since / ZoomSeconds);
                float scale = 1f + Zoom * ease;
                _background.localScale = new Vector3(scale, scale, 1f);
            }

            // The logo fades in over 1.5 seconds and floats gently up and down; its width follows
            // the screen, limited to a 16:9 share of its height.
            const float LogoFadeSeconds = 1.5f;
            const float FloatSeconds = 6f;
            const float FloatShare = 0.006f;
            const float LogoWidth = 0.52f;
            if (_logo != null && _logoSprite != null)
            {
                float wider = _logoSprite.rect.width / _logoSprite.rect.height;
                // On a 2560x1080 screen the width is limited to 1920 and the logo becomes 998
                // wide.
                float width = Mathf.Min(size.x, size.y * 16f / 9f) * LogoWidth;
                _logo.sizeDelta = new Vector2(width, width / wider);
                // Its middle is placed by its share of the screen, whatever the resolution.
                Vector2 middle = new Vector2(0.64f, 0.49f);
                float floating = Mathf.Sin(2f * Mathf.PI * since / FloatSeconds) * size.y * FloatShare;
                // Anchored at the centre, so 0.64 puts the logo 14 percent of the width right of
                // it; y is flipped because shares count from the top.
                _logo.anchoredPosition = new Vector2((middle.x - 0.5f) * size.x,
                    (0.5f - middle.y) * size.y + floating);
                // Fully visible after 1.5 seconds and held at 1 from then on.
                _logoFade.alpha = Mathf.Clamp01(since / LogoFadeSeconds);
            }

            if (_spinner != null)
            {
                // The sign and its word show only while the game's spinner is shown, or always when
                // there is none.
                bool signShown = _gameSpinner == null || _gameSpinner.gameObject.activeInHierarchy;
                if (_spinner.gameObject.activeSelf != signShown)
                    _spinner.gameObject.SetActive(signShown);
                if (_spinnerText != null && _spinnerText.gameObject.activeSelf != signShown)
                    _spinnerText.gameObject.SetActive(signShown);

                // Where the game's own spinner is, with its size; without it, in the lower right
                // corner, raised to leave room for the word. The sign turns once in two seconds.
                float ringDiameter;
                if (_gameSpinner != null)
                {
                    Follow(_spinner, _gameSpinner.rectTransform);
                    // The follow sets scale rather than size alone, so the shown diameter is the
                    // height times that scale.
                    ringDiameter = _spinner.rect.height * Mathf.Abs(_spinner.transform.localScale.y);
                }
                else
                {
                    ringDiameter = size.y * SpinnerSize;
                    float spacing = size.y * SpinnerMargin;
                    _spinner.transform.localScale = Vector3.one;
                    _spinner.sizeDelta = new Vector2(ringDiameter, ringDiameter);
                    _spinner.anchoredPosition = new Vector2(
                        size.x * 0.5f - spacing - ringDiameter * 0.5f,
                        -size.y * 0.5f + spacing + ringDiameter * 1.5f);
                }
                // Negative degrees turn it clockwise; at 0.5 seconds it stands at -90.
                _spinner.transform.localRotation = Quaternion.Euler(0f, 0f, -360f * (since % SpinnerSeconds) / SpinnerSeconds);

                // The word: the localized text below the sign, its size a share of the sign's,
                // and always kept inside the screen.
                if (_spinnerText != null)
                {
                    float wordSize = ringDiameter * SpinnerTextShare;
                    // Its text and width are measured again when the language or the size changes.
                    if (_spinnerLanguage != Loc.Version || !Mathf.Approximately(_spinnerMeasuredFor, wordSize))
                    {
                        _spinnerLanguage = Loc.Version;
                        _spinnerMeasuredFor = wordSize;
                        _spinnerText.fontSize = wordSize;
                        _spinnerText.text = Loc.T("loading.text");
                        _spinnerTextWidth = _spinnerText.preferredWidth;
                    }
                    float wordHeight = wordSize * 1.4f;
                    // Half the measured width plus one unit, the clamp margin on each side.
                    float wordWidth = _spinnerTextWidth * 0.5f + 1f;
                    Vector2 word = _spinner.anchoredPosition - new Vector2(0f, ringDiameter * 0.5f + wordHeight * 0.5f);
                    // Keeps the word's half width inside the left and right edges, and its lower
                    // half above the bottom.
                    word.x = Mathf.Clamp(word.x, -size.x * 0.5f + wordWidth, size.x * 0.5f - wordWidth);
                    word.y = Mathf.Max(word.y, -size.y * 0.5f + wordHeight * 0.5f);
                    RectTransform wordPlace = _spinnerText.rectTransform;
                    wordPlace.sizeDelta = new Vector2(wordWidth * 2f, wordHeight);
                    wordPlace.anchoredPosition = word;
                }
            }
            if (_version != null)
            {
                // The TortaTra build in the lower left corner.
                float versionSize = size.y * VersionShare;
                if (!Mathf.Approximately(versionSize, _versionSize))
                {
                    _versionSize = versionSize;
                    _version.fontSize = versionSize;
                }
                float spacing = size.y * SpinnerMargin;
                RectTransform place = _version.rectTransform;
                place.sizeDelta = new Vector2(size.x * 0.5f, versionSize * 1.5f);
                place.anchoredPosition = new Vector2(-size.x * 0.5f + spacing, -size.y * 0.5f + spacing);
            }

            // The tips take turns; each fades into the next in its last moments
            const float ShownSeconds = 3f;
            const float FadeSeconds = 0.6f;
            // With two tips the cycle is 6 seconds: 0 to 3 the first, 3 to 6 the second.
            float cycle = since % (ShownSeconds * Hints.Length);
            // Guards the index against rounding at the end of the cycle.
            int current = Mathf.Min(Hints.Length - 1, (int)(cycle / ShownSeconds));
            // Zero until 2.4 seconds into a tip's turn, then rises to 1 at 3 seconds.
            float fadingOut = Mathf.Clamp01((cycle - current * ShownSeconds - (ShownSeconds - FadeSeconds)) / FadeSeconds);
            for (int i = 0; i < HintTexts.Length; i++)
            {
                TMP_Text hintText = HintTexts[i];
                if (hintText == null) continue;
                Follow(hintText.rectTransform, hud.m_loadingTip);
                // The current tip fades out while the next fades in by the same amount, so their
                // sum stays 1.
                float alpha = i == current ? 1f - fadingOut : i == (current + 1) % Hints.Length ? fadingOut : 0f;
                if (!Mathf.Approximately(hintText.alpha, alpha)) hintText.alpha = alpha;
            }
        }

        // Written to the log once, the first time the screen shows: every graphic in the game's
        // loading screen with its place, so a version we have not seen can be put right without
        // anyone sitting in the game.
        private static void Describe(Hud hud)
        {
            // Logs only once per run, even across rebuilds for a new hud.
            if (_described || hud.m_loadingScreen == null) return;
            _described = true;
            Transform area = hud.m_loadingScreen.transform;
            Transform sign = hud.m_loadingProgress != null ? hud.m_loadingProgress.transform : null;
            StringBuilder line = new StringBuilder("The game's loading screen:");
            Vector3[] corners = new Vector3[4];
            Canvas canvas = area.GetComponentInParent<Canvas>();
            // An overlay canvas maps world corners to the screen without a camera, so a null
            // camera is passed there.
            Camera camera = canvas != null && canvas.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? canvas.rootCanvas.worldCamera : null;
            foreach (Graphic graphic in area.GetComponentsInChildren<Graphic>(true))
            {
                // Our own layer is skipped so the log shows only the game's graphics.
                if (graphic.transform.IsChildOf(_root)) continue;
                string place = graphic.name;
                for (Transform up = graphic.transform.parent; up != null && up != area; up = up.parent)
                    place = up.name + "/" + place;
                graphic.rectTransform.GetWorldCorners(corners);
                Vector2 bottomLeft = RectTransformUtility.WorldToScreenPoint(camera, corners[0]);
                Vector2 topRight = RectTransformUtility.WorldToScreenPoint(camera, corners[2]);
                Image image = graphic as Image;
                string sprite = image != null && image.sprite != null ? image.sprite.name : "-";
                line.Append("\n  ").Append(place)
                    .Append(graphic.isActiveAndEnabled ? " (shown)" : " (hidden)")
                    .Append(sign != null && graphic.transform.IsChildOf(sign) ? " [loading sign]" : "")
                    .Append(" sprite ").Append(sprite)
                    .Append(" alpha ").Append(graphic.color.a.ToString("0.00"))
                    .Append(" from ").Append(bottomLeft.ToString("0")).Append(" to ").Append(topRight.ToString("0"));
            }
            Log.Info(line.ToString());
        }

        // Follows the game's tip text, when there is one.
        private static void Follow(RectTransform ours, TMP_Text tip)
        {
            if (tip == null) return;
            Follow(ours, tip.rectTransform);
        }

        // Any other piece of the screen the same way: where it is and its size on the screen, scaled
        // back for the parent the copies are put into.
        private static void Follow(RectTransform ours, RectTransform theirs)
        {
            // The world position of their rectangle's centre, since our pivot is centred and
            // theirs may not be.
            ours.position = theirs.TransformPoint(theirs.rect.center);
            Vector3 inScreen = theirs.lossyScale;
            Vector3 inMask = ours.parent.lossyScale;
            // A zero parent scale would divide by zero; the old scale is kept then.
            if (inMask.x != 0f && inMask.y != 0f)
                ours.localScale = new Vector3(inScreen.x / inMask.x, inScreen.y / inMask.y, 1f);
            ours.sizeDelta = theirs.rect.size;
        }

        private static bool Build(Hud hud)
        {
            _builtFor = hud;
            // Cleared first so a failed build leaves Tick returning early instead of using a layer
            // of an older hud.
            _root = null;
            if (!Pictures()) return false;
            Transform screen = hud.m_loadingScreen != null ? hud.m_loadingScreen.transform : null;
            if (screen == null) return false;

            GameObject root = new GameObject("EW_LoadingScreen", typeof(RectTransform));
            _root = (RectTransform)root.transform;
            // The layer is put right above the game's loading image, or on top of the loading
            // screen when there is none, and laid over the screen's rectangle; a mask keeps
            // everything inside it.
            Transform placeIn = hud.m_loadingImage != null ? hud.m_loadingImage.transform : null;
            if (placeIn != null && placeIn.parent != null)
            {
                _root.SetParent(placeIn.parent, false);
                // Right after the game's picture in sibling order, so ours draws over it and under
                // everything after it.
                _root.SetSiblingIndex(placeIn.GetSiblingIndex() + 1);
            }
            else
            {
                _root.SetParent(screen, false);
                _root.SetAsLastSibling();
            }
            _root.pivot = _root.anchorMax = _root.anchorMin = new Vector2(0.5f, 0.5f);
            if (screen is RectTransform screenRect) Follow(_root, screenRect);
            // The mask crops the enlarged background to the screen's rectangle.
            root.AddComponent<RectMask2D>();

            // The background comes first, so everything else is drawn on it.
            _background = Picture("Background", _backgroundSprite);

            // The game's spinner, logo and fades, hidden or dimmed while ours is shown.
            FindGameParts(hud, screen);

            _logo = Picture("Logo", _logoSprite);
            _logoFade = _logo.gameObject.AddComponent<CanvasGroup>();
            // Starts transparent so the fade-in begins from nothing.
            _logoFade.alpha = 0f;

            BuildSpinner(hud);
            BuildVersion(hud);

            // Two copies of the game's tip line, in its font, with our tips; the game's own is
            // turned off while ours is shown.
            for (int i = 0; i < HintTexts.Length; i++)
            {
                TMP_Text tip = hud.m_loadingTip != null
                    ? Object.Instantiate(hud.m_loadingTip.gameObject, _root).GetComponent<TMP_Text>() : null;
                if (tip == null) continue;
                CaltabexUiSkin.Dress(tip.gameObject);
                tip.gameObject.name = "Hint" + i;
                tip.rectTransform.pivot = tip.rectTransform.anchorMax = tip.rectTransform.anchorMin = new Vector2(0.5f, 0.5f);
                tip.enabled = true;
                tip.richText = true;
                tip.text = Hints[i];
                tip.alpha = 0f;
                HintTexts[i] = tip;
            }
            // Hidden until Tick decides it is to be shown.
            root.SetActive(false);
            Log.Info("Loading screen built" + (placeIn != null
                    ? " over the game's picture."
                    : " on top of the game's loading screen.")
                + (_gameSpinner != null
                    ? " The sign turns where the game's spinner is."
                    : " The game's spinner was not found; the sign turns in the lower right corner.")
                + (_gameLogoGroup != null ? "" : " No game logo found to hide."));
            return true;
        }

        // The game's spinner, read from its loading indicator, and its logo and fades, found by
        // name among the screen's images; each gets a canvas group.
        private static void FindGameParts(Hud hud, Transform screen)
        {
            _gameSpinner = hud.m_loadingIndicator != null ? SpinnerOf(hud.m_loadingIndicator) : null;
            _gameSpinnerGroup = _gameSpinner != null ? Group(_gameSpinner.gameObject) : null;
            _gameLogoGroup = null;
            for (int i = 0; i < Fades.Length; i++) Fades[i] = null;
            foreach (UnityEngine.UI.Image image in screen.GetComponentsInChildren<UnityEngine.UI.Image>(true))
            {
                if (image.transform.IsChildOf(_root)) continue;
                // Only the first image named as the game's logo is grouped; later ones with that
                // name fall to the fade lookup.
                if (_gameLogoGroup == null && image.name == GameLogoName)
                    _gameLogoGroup = Group(image.gameObject);
                else
                {
                    int at = Array.IndexOf(FadeNames, image.name);
                    // The first image for each fade name wins; its index in FadeNames is its slot
                    // in Fades.
                    if (at >= 0 && Fades[at] == null) Fades[at] = Group(image.gameObject);
                }
            }
        }

        // The object's canvas group, added when there is none; the object keeps its color.
        private static CanvasGroup Group(GameObject go)
        {
            // The null-coalescing test bypasses Unity's overloaded null check; it relies on
            // GetComponent returning a real null when absent.
            return go.GetComponent<CanvasGroup>() ?? go.AddComponent<CanvasGroup>();
        }

        // Our turning sign from its own picture, and the word below it in the game's tip font.
        private static void BuildSpinner(Hud hud)
        {
            _spinner = null;
            _spinnerText = null;
            _spinnerLanguage = -1;
            _spinnerMeasuredFor = -1f;
            // The sprite is loaded once and kept across rebuilds.
            if (_spinnerSprite == null)
            {
                _spinnerSprite = Load(SpinnerFile);
                if (_spinnerSprite == null)
                {
                    Log.Debug(SpinnerFile + " is not in the mod; the loading screen goes without the turning sign.");
                    return;
                }
            }
            _spinner = Picture("Spinner", _spinnerSprite);

            // The word in the game's tip font, centred and on one line.
            GameObject wordObject = new GameObject("SpinnerText", typeof(RectTransform));
            RectTransform place = (RectTransform)wordObject.transform;
            place.SetParent(_root, false);
            place.pivot = place.anchorMax = place.anchorMin = new Vector2(0.5f, 0.5f);
            TextMeshProUGUI word = GameText.Add(wordObject, hud.m_loadingTip, true);
            CaltabexUiSkin.Dress(word.gameObject);
            word.alignment = TextAlignmentOptions.Center;
            word.textWrappingMode = TextWrappingModes.NoWrap;
            word.raycastTarget = false;
            _spinnerText = word;
        }

        // The TortaTra build in the corner, in the game's tip font.
        private static void BuildVersion(Hud hud)
        {
            _version = null;
            _versionSize = -1f;
            // Without the game's tip there is no font to copy, so no build number is shown.
            if (hud.m_loadingTip == null) return;
            GameObject versionObject = new GameObject("Version", typeof(RectTransform));
            RectTransform place = (RectTransform)versionObject.transform;
            place.SetParent(_root, false);
            place.anchorMax = place.anchorMin = new Vector2(0.5f, 0.5f);
            place.pivot = new Vector2(0f, 0f);
            TextMeshProUGUI version = GameText.Add(versionObject, hud.m_loadingTip, true);
            CaltabexUiSkin.Dress(version.gameObject);
            version.alignment = TextAlignmentOptions.BottomLeft;
            version.textWrappingMode = TextWrappingModes.NoWrap;
            version.raycastTarget = false;
            version.text = BuildInfo.Display;
            _version = version;
        }

        private static RectTransform Picture(string name, Sprite sprite)
        {
            GameObject area = new GameObject(name, typeof(RectTransform));
            RectTransform place = (RectTransform)area.transform;
            place.SetParent(_root, false);
            place.pivot = place.anchorMax = place.anchorMin = new Vector2(0.5f, 0.5f);
            Image image = area.AddComponent<Image>();
            image.sprite = sprite;
            // Keeps the sprite's proportions even if the rectangle is sized otherwise.
            image.preserveAspect = true;
            image.raycastTarget = false;
            return place;
        }

        private static bool _missing;

        private static bool Pictures()
        {
            if (_backgroundSprite != null && _logoSprite != null) return true;
            // After one failed load the files are not looked for again this run.
            if (_missing) return false;
            _backgroundSprite = Load(BackgroundFile);
            _logoSprite = Load(LogoFile);
            if (_backgroundSprite != null && _logoSprite != null) return true;
            _missing = true;
            Log.Warning(BackgroundFile + " or " + LogoFile + " is not in the mod; the game's loading screen stays.");
            return false;
        }

        private static Sprite Load(string name)
        {
            Texture2D texture = Core.Packed.Texture(name, false);
            if (texture == null) return null;
            // Clamp avoids edge pixels bleeding from the opposite side when scaled.
            texture.wrapMode = TextureWrapMode.Clamp;
            return Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f));
        }
    }
}
