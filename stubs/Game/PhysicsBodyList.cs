// Stand-in for the game's PhysicsBodyList<T> (the game can't be had here): only what the plug-in calls.
using System.Collections.Generic;

public partial class PhysicsBodyList<T>
{
    public T[] colliders = new T[0];
    public PhysicsParent[] physicsParents = new PhysicsParent[0];
    public Dictionary<int, int> instanceIdToColliderIndex = new Dictionary<int, int>();
    private int count;

    public int Length => count;

    public void Clear() { count = 0; instanceIdToColliderIndex.Clear(); }

    public void Add(T collider, PhysicsParent parent)
    {
        if (count == colliders.Length)
        {
            System.Array.Resize(ref colliders, count * 2 + 4);
            System.Array.Resize(ref physicsParents, count * 2 + 4);
        }
        colliders[count] = collider;
        physicsParents[count] = parent;
        instanceIdToColliderIndex[parent.instanceId] = count;
        count++;
    }
}
