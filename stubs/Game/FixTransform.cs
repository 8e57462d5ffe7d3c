// Stand-in for the game's FixTransform (the game can't be had here): only what the plug-in calls.
using BoplFixedMath;
using UnityEngine;

/// <summary>Fixed-point position, rotation (radians) and scale of an object; mirrored onto the Unity transform.</summary>
public partial class FixTransform : MonoBehaviour
{
    public Vec2 fixedPosition;
    public Fix fixedRotation;
    public Fix fixedScale = Fix.One;
    public bool initialised;

    public bool IsDestroyed => this == null;

    private void Init()
    {
        if (initialised) return;
        initialised = true;
        Vector3 p = transform.position;
        fixedPosition = new Vec2((Fix)p.x, (Fix)p.y);
    }

    public Vec2 position
    {
        get { Init(); return fixedPosition; }
        set
        {
            Init();
            fixedPosition = value;
            transform.position = new Vector3((float)value.x, (float)value.y, transform.position.z);
        }
    }

    public Fix rotation
    {
        get { return fixedRotation; }
        set
        {
            fixedRotation = value;
            transform.rotation = Quaternion.Euler(0f, 0f, (float)value * Mathf.Rad2Deg);
        }
    }

    public Fix Scale
    {
        get { return fixedScale; }
        set
        {
            fixedScale = value;
            transform.localScale = new Vector3((float)value, (float)value, 1f);
        }
    }

    public Vec2 right
    {
        get { return new Vec2(fixedRotation); }
        set { rotation = Fix.Atan2(value.y, value.x); }
    }

    public Vec2 up
    {
        get { return Vec2.MulByI(new Vec2(fixedRotation)); }
        set { rotation = Fix.Atan2(-value.x, value.y); }
    }

    /// <summary>Instantiates the original and places its FixTransform (if any) at position.</summary>
    public static T InstantiateFixed<T>(T original, Vec2 position) where T : Object
    {
        T copy = Object.Instantiate(original);
        GameObject go = copy as GameObject ?? (copy as Component)?.gameObject;
        var ft = go != null ? go.GetComponent<FixTransform>() : null;
        if (ft != null) ft.position = position;
        else if (go != null) go.transform.position = new Vector3((float)position.x, (float)position.y, 0f);
        return copy;
    }
}
