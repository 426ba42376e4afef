/*
 * Shows how far an access server's sector has been unlocked. BuildScreen creates two alternate
 * views once: a building view with a progress ring, effort readouts, a status banner and a
 * countdown, and a completion message. Each UpdateScreen reads the sector's access level through
 * the owning prop and shows exactly one of the two views. While the sector is still being
 * unlocked, UpdateEffortStack styles the readouts and returns whether effort is too low. That
 * result drives the banner text and swaps the countdown for "HALTED".
 */
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.UIElements;

public class AccessServerScreen : ScreenController
{
    private Label sectorLabel;
    private VisualElement buildingView;
    private VisualElement completeView;
    private Label statusBanner;
    private CircularProgress progressRing;
    private VisualElement effortStack;
    private StatReadoutElement minEffortReadout;
    private StatReadoutElement currentEffortReadout;
    private StatReadoutElement capEffortReadout;
    private Label timeValue;
    /// <summary>
    /// Accumulates frame time so the banner's opacity toggles every half second, independent of
    /// frame rate.
    /// </summary>
    private float blinkTimer;
    private bool blinkVisible = true;

    /// <summary>
    /// Always passes "access.status" to the base, whatever name is given. The null-forgiving lookup
    /// assumes the base document contains an element named "content".
    /// </summary>
    protected override void BuildScreen(string screenName = "")
    {
        base.BuildScreen("access.status");
        var content = doc.rootVisualElement.Q<VisualElement>("content")!;
        content.AddToClassList("substrate-building");

        sectorLabel = new Label { text = "Sector" };
        sectorLabel.AddToClassList("substrate-time-title");
        content.Add(sectorLabel);

        // Both views stay in the tree permanently, and UpdateScreen switches between them only
        // through display style.
        BuildBuildingView(content);
        BuildCompleteView(content);
    }

    private void BuildBuildingView(VisualElement content)
    {
        buildingView = new VisualElement();
        buildingView.AddToClassList("substrate-view");
        content.Add(buildingView);

        statusBanner = new Label { text = "Access level increasing" };
        statusBanner.AddToClassList("substrate-banner");
        buildingView.Add(statusBanner);

        var body = new VisualElement();
        body.AddToClassList("substrate-body");
        buildingView.Add(body);

        var left = new VisualElement();
        left.AddToClassList("substrate-left");
        body.Add(left);

        progressRing = new CircularProgress();
        progressRing.AddToClassList("substrate-ring");
        left.Add(progressRing);

        var right = new VisualElement();
        right.AddToClassList("substrate-right");
        body.Add(right);

        effortStack = new VisualElement();
        effortStack.AddToClassList("substrate-effort-stack");
        right.Add(effortStack);

        minEffortReadout = new StatReadoutElement("Minimum Effort", "0");
        currentEffortReadout = new StatReadoutElement("Effort Applied", "0");
        capEffortReadout = new StatReadoutElement("Effort Cap", "0");
        minEffortReadout.AddToClassList("stat-readout-compact");
        currentEffortReadout.AddToClassList("stat-readout-compact");
        capEffortReadout.AddToClassList("stat-readout-compact");
        // Added cap first so the stack reads from the highest value down to the lowest.
        effortStack.Add(capEffortReadout);
        effortStack.Add(currentEffortReadout);
        effortStack.Add(minEffortReadout);

        var timeBlock = new VisualElement();
        timeBlock.AddToClassList("substrate-time-block");
        buildingView.Add(timeBlock);

        var timeTitle = new Label { text = "Time until next level" };
        timeTitle.AddToClassList("substrate-time-title");
        timeBlock.Add(timeTitle);

        timeValue = new Label { text = "" };
        timeValue.AddToClassList("substrate-time-value");
        timeBlock.Add(timeValue);
    }

    private void BuildCompleteView(VisualElement content)
    {
        completeView = new VisualElement();
        completeView.AddToClassList("substrate-view");
        content.Add(completeView);

        var label = new Label { text = "SECTOR FULLY UNLOCKED" };
        label.AddToClassList("substrate-complete-label");
        completeView.Add(label);
    }

    /// <summary>
    /// Unsafe because the prop is read through the raw pointer held by the owner's handle.
    /// </summary>
    protected override unsafe void UpdateScreen()
    {
        base.UpdateScreen();
        World world = PiperMain.p.game.world;
        Prop* prop = owner.propHandle.p;

        SectorId sector = prop->data.accessServer.sector;
        int level = world.getSectorAccessLevel(sector);

        // Header always reflects the current and next levels.
        sectorLabel.text = level >= Constants.ACCESS_LEVELS
            ? $"{Constants.sectorNames[(sbyte)sector]} — Level {level} / {Constants.ACCESS_LEVELS}"
            : $"{Constants.sectorNames[(sbyte)sector]} — Level {level} → {level + 1}";

        // Completion is reached once the level equals or exceeds ACCESS_LEVELS. The early return
        // means effort, ring and timer are only updated, and the level config only looked up,
        // while the level is below ACCESS_LEVELS.
        bool complete = level >= Constants.ACCESS_LEVELS;
        buildingView.style.display = complete ? DisplayStyle.None : DisplayStyle.Flex;
        completeView.style.display = complete ? DisplayStyle.Flex : DisplayStyle.None;
        if (complete) return;

        bool halted = UpdateEffortStack(world, prop, sector, level);

        statusBanner.text = halted ? "Insufficient effort to continue process" : "Access level increasing";
        statusBanner.EnableInClassList("halted", halted);
        // Subtracting the half second rather than zeroing keeps the remainder, so a timer at 0.52
        // carries 0.02 into the next period. Opacity changes only on a toggle, between full and
        // 0.15.
        blinkTimer += Time.deltaTime;
        if (blinkTimer >= .5f)
        {
            blinkTimer -= .5f;
            blinkVisible = !blinkVisible;
            statusBanner.style.opacity = blinkVisible ? 1f : .15f;
        }

        // Ring and label use the same clamped value, so an out-of-range completion never shows
        // beyond 0 to 100 percent. For example, 0.456 displays as 46%.
        float completion = PropLogic.GetAccessServerCompletion(world, prop);
        progressRing.progress = Mathf.Clamp01(completion);
        progressRing.Q<Label>("percent")!.text = $"{Mathf.RoundToInt(Mathf.Clamp01(completion) * 100f)}%";
        timeValue.text = halted ? "HALTED"
            : Utils.formatSecondsAsTime(PropLogic.GetSecondsUntilNextAccessLevel(world, prop));
    }

    // Sets each effort readout's state; returns whether the applied effort is below the minimum.
    private unsafe bool UpdateEffortStack(World world, Prop* prop, SectorId sector, int level)
    {
        // Config is indexed by sector and then by current level, so it holds the limits for
        // reaching the next level.
        AccessServerLevelConfig config = Constants.accessServerLevelConfigs[(sbyte)sector][level];
        int currentEffort = PropLogic.calculateDecrypterEffort(world, prop);

        minEffortReadout.Value = $"{config.minEffort}";
        currentEffortReadout.Value = $"{currentEffort}";
        capEffortReadout.Value = $"{config.effortCap}";

        // Every readout is reset each call, so a warning or highlight from an earlier frame is
        // cleared before exactly one is applied.
        minEffortReadout.SetState(StatReadoutState.Normal);
        minEffortReadout.SetHighlighted(false);
        currentEffortReadout.SetState(StatReadoutState.Normal);
        currentEffortReadout.SetHighlighted(false);
        capEffortReadout.SetState(StatReadoutState.Normal);
        capEffortReadout.SetHighlighted(false);

        // With minEffort 5 and effortCap 20, effort 3 warns on the applied readout, 25 highlights
        // the cap, and 12 highlights the applied readout. Effort equal to either bound counts as
        // neither halted nor capped.
        bool halted = currentEffort < config.minEffort;
        bool capped = currentEffort > config.effortCap;

        // Lowest value highlighted by default, warning-colored when below the minimum;
        // the cap is highlighted instead when it is what's applied.
        if (halted) currentEffortReadout.SetState(StatReadoutState.Warning);
        else if (capped) capEffortReadout.SetHighlighted(true);
        else currentEffortReadout.SetHighlighted(true);
        return halted;
    }

    // Strokes a full track ring plus a progress arc.
    private class CircularProgress : VisualElement
    {
        private float _progress;
        /// <summary>
        /// Setting progress schedules a repaint, and the new arc is drawn by Draw.
        /// </summary>
        public float progress
        {
            get => _progress;
            set
            {
                _progress = value;
                MarkDirtyRepaint();
            }
        }

        public CircularProgress()
        {
            // The child label is named "percent" so UpdateScreen can find it and write the
            // percentage text.
            generateVisualContent += Draw;
            var percent = new Label { name = "percent" };
            percent.AddToClassList("substrate-percent");
            Add(percent);
        }

        private void Draw(MeshGenerationContext ctx)
        {
            float w = resolvedStyle.width;
            float h = resolvedStyle.height;
            // Width and height are zero or unresolved before layout, so nothing is drawn until
            // then.
            if (w <= 0f || h <= 0f) return;
            var p = ctx.painter2D;

            Vector2 center = new Vector2(w / 2f, h / 2f);
            float lineWidth = 10f;
            // Inset by the line width so the stroke stays inside the element; for a 120 by 100
            // element the radius is 40.
            float radius = Mathf.Min(w, h) / 2f - lineWidth;
            p.lineWidth = lineWidth;
            p.lineCap = LineCap.Round;

            p.strokeColor = new Color(0f, .25f, 0f);
            p.BeginPath();
            p.Arc(center, radius, Angle.Degrees(0), Angle.Degrees(360));
            p.Stroke();

            // Progress at or below 0.001 draws no arc, leaving just the track. The arc starts at
            // -90 degrees, the top in UI Toolkit's downward y axis, and sweeps clockwise; progress
            // 0.25 ends at 0 degrees, the right side.
            if (_progress > .001f)
            {
                p.strokeColor = new Color(.678f, 1f, 0f);
                p.BeginPath();
                p.Arc(center, radius, Angle.Degrees(-90), Angle.Degrees(-90 + 360f * _progress));
                p.Stroke();
            }
        }
    }
}
