/*
 * Builds a path from child KeyFrameAnchor components whose names parse as integers, ordered
 * numerically. Anchors rebuilds that sorted list on every access, and every other property walks
 * it again, so each read repeats the child scan. Only ExactLength is cached, in a public field.
 */
using UnityEngine;
using System.Collections.Generic;

public class SpacePath : MonoBehaviour
{
    public bool Preview = false;
    public float CachedExactLength = 0f;

    // Get the GameObjects of the anchors and KeyFrames
    public List<KeyFrameAnchor> Anchors
    {
        get
        {
            var list = new List<KeyFrameAnchor>();
            for (int i = 0; i < transform.childCount; ++i)
            {
                var keyFrame = transform.GetChild(i).gameObject.GetComponent<KeyFrameAnchor>();
                if (keyFrame == null) continue;
                int index = 0;
                // Children whose names are not integers are skipped here, so int.Parse in the sort
                // below cannot throw.
                if (!int.TryParse(keyFrame.name, out index)) continue;
                list.Add(keyFrame);
            }
            // Numeric order puts "10" after "2". List.Sort is unstable, so anchors sharing a
            // number have no fixed order.
            list.Sort(delegate(KeyFrameAnchor x, KeyFrameAnchor y) { return int.Parse(x.name).CompareTo(int.Parse(y.name)); });
            return list;
        }
    }

    // Get the KeyFrame datastructures from the anchors
    public List<KeyFrame> KeyFrames
    {
        get
        {
            var result = new List<KeyFrame>();
            var anchors = Anchors;
            foreach (var anchor in anchors)
            {
                result.Add(anchor.KeyFrame);
            }
            return result;
        }
    }

    // Absolute distance between the first and the last anchor
    public float Length
    {
        get
        {
            KeyFrameAnchor start = null,
                            end = null;
            foreach (var keyFrame in Anchors)
            {
                if (start == null) start = keyFrame;
                end = keyFrame;
            }
            // No anchors gives 0, and a single anchor is both start and end, which also gives 0.
            if (end == null || start == null) return 0;
            return Vector3.Distance(start.transform.position, end.transform.position);
        }
    }

    // Absolute distance by summing all the component anchors
    public float ExactLength
    {
        get
        {
            // Only a positive value counts as cached, so a path with fewer than two anchors is
            // recomputed on every read. Reset the field to 0 after moving anchors.
            if (CachedExactLength > 0) return CachedExactLength;
            var length = 0f;
            var prev = (KeyFrameAnchor) null;
            foreach ( var anchor in Anchors )
            {
                // Sums the straight segments between consecutive anchors; anchors at 0, 3 and 7
                // along one axis give 3 + 4 = 7.
                if ( prev != null ) length += Vector3.Distance(anchor.transform.position, prev.transform.position);
                prev = anchor;
            }
            CachedExactLength = length;
            return CachedExactLength;
        }
    }

    // First anchor
    public Vector3 Entrance
    {
        get
        {
            foreach( var anchor in Anchors ) return anchor.transform.position;
            return Vector3.zero;
        }
    }

    // Last anchor
    public Vector3 Exit
    {
        get
        {
            KeyFrameAnchor last = null;
            foreach (var anchor in Anchors)
            {
                last = anchor;
            }
            // With no anchors this returns Vector3.forward, whereas Entrance returns the zero
            // vector.
            if (last == null) return Vector3.forward;
            return last.transform.position;
        }
    }

    // Center of the path
    public Vector3 Center
    {
        get
        {
            var center = transform.position;
            foreach( var anchor in Anchors ) center += anchor.transform.position;
            // The path's own position counts as one extra point. With the path at the origin and
            // anchors at x=2 and x=4, the center is x=2.
            center /= 1 + Anchors.Count;
            return center;
        }
    }

    // Get the rough angle of the path from entrance to exit
    public float TurnAngle
    {
        get
        {
            KeyFrameAnchor entrance = null,
                           exit = null;
            foreach( var anchor in Anchors )
            {
                if ( entrance == null ) entrance = anchor;
                exit = anchor;
            }
            if ( exit == null || entrance == null ) return 180f;
            // Compares only the facing of the first and last anchors, in degrees, and ignores
            // their positions.
            return Vector3.Angle(entrance.transform.forward, exit.transform.forward);
        }
    }
}
