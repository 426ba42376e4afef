/*
 * Builds one shared table of fixed per-fluid data, indexed directly by the integer value of
 * FluidPrototypeId. A FluidPrototype constructor fills in defaults and loads a texture and an icon
 * sprite from Resources. The object initializers in FluidPrototypes then override the name,
 * colors, glass width, emission and texture for each fluid. The FluidPrototypes constructor places
 * the entries in an array sized to the largest enum value plus one. It asserts that no id appears
 * twice and that every defined id has an entry, so the indexer can read the array without further
 * checks.
 */
using UnityEngine;
using System.Linq;
using System;
using UnityEngine.U2D;

/// <summary>
/// Used for static information about fluids, which are also sometimes called fluid prototypes.
/// </summary>
public class FluidPrototype
{
    public FluidPrototypeId id;
    public string englishName;
    /// <summary>
    /// Main fluid color; pipeViewColor falls back to this when no separate pipe color is given.
    /// </summary>
    public Vec3f color;
    public Vec3f pipeViewColor;
    public float glassWidth;
    public float emissionMod;
    /// <summary>
    /// Defaults to FluidTextures/default; a few table entries replace it with another texture.
    /// </summary>
    public Texture fluidTexture;
    public Sprite sprite;
    /// <summary>
    /// White unless an entry sets its own, and every entry in the table below does.
    /// </summary>
    public Color hudColor = Color.white;

    public FluidPrototype(FluidPrototypeId id, Vec3f color, Vec3f? pipeViewColor = null, float glassWidth = 0.05f)
    {
        this.id = id;
        // Only a fallback: object initializers run after the constructor, so each table entry's
        // englishName replaces this lowercase enum name.
        this.englishName = id.ToString().ToLower();
        this.color = color;
        // Null means no separate pipe color, so pipes show the main color.
        this.pipeViewColor = pipeViewColor ?? color;
        this.glassWidth = glassWidth;
        this.emissionMod = 1f;
        this.fluidTexture = Resources.Load<Texture>("FluidTextures/default");
        // The icon path uses the lowercased enum name, not englishName, because the initializers
        // have not run yet; for example DataA loads Sprites/icon-dataa. A missing sprite fails the
        // assertion below.
        this.sprite = Resources.Load<Sprite>("Sprites/icon-" + this.id.ToString().ToLower());
        SUtil.ReleaseAssert(sprite != null, "Can't find icon-" + this.id.ToString().ToLower());
    }
}

/// <summary>
/// Stores the static information for all fluid prototypes. 
/// </summary>
public class FluidPrototypes
{
    /// <summary>
    /// Shared access point for the table; nothing in this class assigns it.
    /// </summary>
    public static FluidPrototypes instance;

    private readonly FluidPrototype[] fluidPrototypes;

    public FluidPrototypes()
    {
        // Ids must be unique here, but englishName need not be: DataA through DataD all display as
        // "Data". Adding an enum value requires adding its entry here, or the checks below fail.
        FluidPrototype[] prototypes = new FluidPrototype[]
        {
            new FluidPrototype(FluidPrototypeId.None, color: new Vec3f(0, 0, 0), pipeViewColor: new Vec3f(0.7f, 0.7f, 0.7f)) { englishName = "Empty", hudColor = new Color(0.5f, 0.5f, 0.5f) },
            new FluidPrototype(FluidPrototypeId.Aether, color: new Vec3f(1, 1, 1)) { englishName = "Aether", glassWidth = 0.04f, fluidTexture = Resources.Load<Texture>("FluidTextures/sludge"), hudColor = new Color(0.85f, 0.9f, 0.95f) },
            new FluidPrototype(FluidPrototypeId.Drift, color: new Vec3f(1, 1, 1)) { englishName = "Drift", hudColor = new Color(0.55f, 0.75f, 0.95f) },
            new FluidPrototype(FluidPrototypeId.Echo, color: new Vec3f(0.55f, 0.35f, 1f)) { englishName = "Echo", hudColor = new Color(0.75f, 0.65f, 0.95f) },
            new FluidPrototype(FluidPrototypeId.Flux, color: new Vec3f(0.8f, 0.165f, 0.843f)) { englishName = "Flux", glassWidth = 0.04f, emissionMod = 1.5f, fluidTexture = Resources.Load<Texture>("FluidTextures/sludge"), hudColor = new Color(0.8f, 0.165f, 0.843f) },
            new FluidPrototype(FluidPrototypeId.Glimmer, color: new Vec3f(1, 0.843f, 0f)) { englishName = "Glimmer", hudColor = new Color(0.95f, 0.85f, 0.55f) },
            new FluidPrototype(FluidPrototypeId.Neurogel, color: new Vec3f(1, 1, 1)) { englishName = "Neurogel", hudColor = new Color(0.85f, 0.45f, 0.95f) },
            new FluidPrototype(FluidPrototypeId.Spark, color: new Vec3f(0.153f, 0.831f, 0.737f)) { englishName = "Spark", glassWidth = 0.04f, emissionMod = 3, hudColor = new Color(0.153f, 0.831f, 0.737f) },
            new FluidPrototype(FluidPrototypeId.Void, color: new Vec3f(1, 1, 1)) { englishName = "Void", hudColor = new Color(0.25f, 0.15f, 0.35f) },
            new FluidPrototype(FluidPrototypeId.Matter, color: new Vec3f(0.827f, 0.973f, 0f)) { englishName = "Matter", glassWidth = 0.04f, fluidTexture = Resources.Load<Texture>("FluidTextures/matter"), hudColor = new Color(0.827f, 0.973f, 0f) },
            new FluidPrototype(FluidPrototypeId.Sludge, color: new Vec3f(0.647f, 0.345f, 0f)) { englishName = "Sludge", hudColor = new Color(0.647f, 0.345f, 0f) },
            new FluidPrototype(FluidPrototypeId.Chunks, color: new Vec3f(1, 0.537f, 0)) { englishName = "Chunks", hudColor = new Color(1, 0.537f, 0) },
            new FluidPrototype(FluidPrototypeId.Gel, color: new Vec3f(1, 0.655f, 0)) { englishName = "Gel", hudColor = new Color(1, 0.655f, 0) },
            new FluidPrototype(FluidPrototypeId.Filament, color: new Vec3f(1, 0.718f, 0.184f)) { englishName = "Filament", hudColor = new Color(1, 0.718f, 0.184f) },
            new FluidPrototype(FluidPrototypeId.Nanites, color: new Vec3f(0f, 0.82f, 0.05f)) { englishName = "Nanites", glassWidth = 0.04f, emissionMod = 3, hudColor = new Color(0f, 0.82f, 0.05f) },
            new FluidPrototype(FluidPrototypeId.Endo, color: new Vec3f(0.039f, 0.07f, 0.741f)) { englishName = "Endo", hudColor = new Color(0.039f, 0.07f, 0.741f) },
            new FluidPrototype(FluidPrototypeId.Exo, color: new Vec3f(1, 0.027f, 0)) { englishName = "Exo", hudColor = new Color(1, 0.027f, 0) },
            new FluidPrototype(FluidPrototypeId.DataA, color: new Vec3f(0.5f, 0.9f, 1)) { englishName = "Data", hudColor = new Color(0.5f, 0.9f, 1) },
            new FluidPrototype(FluidPrototypeId.DataB, color: new Vec3f(1, 0.5f, 0.9f)) { englishName = "Data", hudColor = new Color(1, 0.5f, 0.9f) },
            new FluidPrototype(FluidPrototypeId.DataC, color: new Vec3f(1, 0.9f, 0.5f)) { englishName = "Data", hudColor = new Color(1, 0.9f, 0.5f) },
            new FluidPrototype(FluidPrototypeId.DataD, color: new Vec3f(1, 1, 1)) { englishName = "Data", hudColor = new Color(0.6f, 0.6f, 1) },
            new FluidPrototype(FluidPrototypeId.Boost, color: new Vec3f(1, 0.35f, 0.35f)) { englishName = "Boost", hudColor = new Color(1, 0.6f, 0.6f) },
            new FluidPrototype(FluidPrototypeId.FixFoam, color: new Vec3f(1, 1, 1)) { englishName = "FixFoam", hudColor = new Color(0.95f, 0.95f, 0.85f) },
        };
        // Highest numeric id among all defined enum values, so gaps in the numbering are allowed
        // and the unused slots stay null.
        int lastPrototypeId = Enum.GetValues(typeof(FluidPrototypeId)).Cast<FluidPrototypeId>().Select(x => (int)x).Max();
        this.fluidPrototypes = new FluidPrototype[lastPrototypeId + 1];
        foreach (FluidPrototype prototype in prototypes)
        {
            // Rejects a second entry with the same id, which would otherwise overwrite the first.
            SUtil.ReleaseAssert(this.fluidPrototypes[(int)prototype.id] == null, "");
            this.fluidPrototypes[(int)prototype.id] = prototype;
        }
        // The byte counter is passed to Enum.IsDefined, which requires a value of the enum's
        // underlying type, so this loop relies on FluidPrototypeId being byte-based.
        for (byte prototypeId = 0; prototypeId <= lastPrototypeId; prototypeId++)
        {
            if (Enum.IsDefined(typeof(FluidPrototypeId), prototypeId))
            {
                SUtil.ReleaseAssert(this.fluidPrototypes[prototypeId] != null, "");
            }
        }
    }

    /// <summary>
    /// Direct array lookup: an id above the largest defined value throws IndexOutOfRangeException,
    /// and an undefined id inside the range returns null.
    /// </summary>
    public FluidPrototype this[FluidPrototypeId id]
    {
        get { return this.fluidPrototypes[(int)id]; }
    }
}
