/*
 * Holds keyframes along a track and evaluates cubic Bezier curves between neighbouring frames.
 * Warmup must run over the ordered frame list first. It writes each frame's outgoing (_a1) and
 * incoming (_b1) control points, which every curved query reads, so frames that were never warmed
 * up blend as if those points were zero. The static Get* queries take a start segment and report
 * the segment they used through nextStartFrame, so a caller moving forward in time can feed it
 * back and skip earlier segments. GetPosition offsets the centre point sideways by a lane, curls
 * it upward by the roll, and returns up vectors rotated to match.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class KeyFrame
{
    /// <summary>
    /// Frames must be sorted by Time in ascending order, since every segment search checks
    /// frames[i].Time &lt;= t &lt;= frames[i+1].Time.
    /// </summary>
    public float Time;

    public GameObject SourcePath;
    public GameObject SourceAnchor;

    public float Difficulty;

    /// <summary>
    /// Centre of the colour band; GetColorRange spreads ColorRange to either side of it and clamps
    /// both ends to 0..1.
    /// </summary>
    public float BaseColor;
    public float ColorRange;

    /// <summary>
    /// Stays -1 unless set; blended frames take it from the segment's start frame instead of
    /// interpolating it.
    /// </summary>
    public int PlanetPositionIndex = -1;

    public bool Major;

    public Vector3 BasePoint;
    /// <summary>
    /// The _a1 fields are the control point leaving this frame toward the next one, and the _b1
    /// fields the control point arriving from the previous one; only Warmup writes them and
    /// InitFrom never copies them.
    /// </summary>
    public Vector3 BasePoint_a1;
    public Vector3 BasePoint_b1;

    public Vector3 BaseDirection;
    public Vector3 BaseDirection_a1;
    public Vector3 BaseDirection_b1;

    public Vector3 BaseUp;
    public Vector3 BaseUp_a1;
    public Vector3 BaseUp_b1;

    public float TrackWidth;
    public float TrackWidth_a1;
    public float TrackWidth_b1;

    public float Density;
    public float Density_a1;
    public float Density_b1;

    public float Roll;
    public float Roll_a1;
    public float Roll_b1;

    /// <summary>
    /// Position and axes come from the anchor's transform and width is fixed at 11, while Time,
    /// Density and Roll stay 0 until the caller sets them.
    /// </summary>
    public KeyFrame(KeyFrameAnchor anchor)
    {
        BasePoint = anchor.transform.position;

        BaseDirection = anchor.transform.forward;
        BaseUp = anchor.transform.up;

        TrackWidth = 11f;

        PlanetPositionIndex = anchor.PlanetPositionIndex;
        Difficulty = anchor.Difficulty;
        BaseColor = anchor.BaseColor;
        ColorRange = anchor.ColorRange;

        SourceAnchor = anchor.gameObject;
        // Null when the anchor sits at the hierarchy root.
        SourcePath = (anchor.transform.parent == null) ? null : anchor.transform.parent.gameObject;
    }

    public KeyFrame() { }

    /// <summary>
    /// Copies values but not control points, so a copy needs Warmup again before anything is
    /// blended from it.
    /// </summary>
    public KeyFrame(KeyFrame other)
    {
        InitFrom(other);
    }

    public KeyFrame(KeyFrame[] frames, float t)
    {
        Bezier(frames, t);
        // Set after blending so Time holds t even when the array is null or empty and Bezier
        // returns at once.
        Time = t;
    }

    void InitFrom(KeyFrame other)
    {
        BasePoint = other.BasePoint;
        BaseDirection = other.BaseDirection;
        BaseUp = other.BaseUp;
        Time = other.Time;
        TrackWidth = other.TrackWidth;
        Density = other.Density;
        Roll = other.Roll;
        PlanetPositionIndex = other.PlanetPositionIndex;
        Difficulty = other.Difficulty;
        BaseColor = other.BaseColor;
        ColorRange = other.ColorRange;
        Major = other.Major;
        SourcePath = other.SourcePath;
        SourceAnchor = other.SourceAnchor;
    }

    void Bezier(KeyFrame a0, KeyFrame a, KeyFrame b, KeyFrame b0, float s)
    {
        // Blends one segment at fraction s, where 0 is a and 1 is b. Position, direction, up,
        // width, density and roll follow cubic curves, while difficulty and colour are linear.
        Time = a.Time + s * (b.Time - a.Time);

        Bezier(a.BasePoint, b.BasePoint, s, ref BasePoint, a.BasePoint_a1, b.BasePoint_b1);
        Bezier(a.BaseDirection, b.BaseDirection, s, ref BaseDirection, a.BaseDirection_a1, b.BaseDirection_b1);
        Bezier(a.BaseUp, b.BaseUp, s, ref BaseUp, a.BaseUp_a1, b.BaseUp_b1);

        // Rebuilding up through the side vector keeps only its part perpendicular to the blended
        // direction: (d×u)×d equals u − d(u·d) for unit d and u, so its length is the sine of the
        // angle between them.
        Vector3 right = Vector3.Cross(BaseDirection.normalized, BaseUp.normalized);
        BaseUp = Vector3.Cross(right.normalized, BaseDirection.normalized);

        TrackWidth = Bezier(a.TrackWidth, b.TrackWidth, s, a.TrackWidth_a1, b.TrackWidth_b1);
        Density = Bezier(a.Density, b.Density, s, a.Density_a1, b.Density_b1);
        Roll = Bezier(a.Roll, b.Roll, s, a.Roll_a1, b.Roll_b1);

        Difficulty = Lerp(a.Difficulty, b.Difficulty, s);
        ColorRange = Lerp(a.ColorRange, b.ColorRange, s);
        BaseColor = Lerp(a.BaseColor, b.BaseColor, s);

        PlanetPositionIndex = a.PlanetPositionIndex;
    }

    /// <summary>
    /// Puts each inner control point a third of the segment's span from its end, pushed toward the
    /// neighbour slope. Example: a0=0, a=3, b=9, b0=12 gives s=2, a1=5 and b1=7, so the curve runs
    /// through 3, 5, 7, 9 and is straight.
    /// </summary>
    static void Warmup(float a0, float a, float b, float b0, out float a1, out float b1)
    {
        var s = Mathf.Abs((a - b)) / 3;
        var va = Mathf.Sign(b - a0);
        var vb = Mathf.Sign(a - b0);

        a1 = a + va * s;
        b1 = b + vb * s;
    }

    /// <summary>
    /// The tangent at a follows the chord from a0 to b, and the tangent at b follows the chord from
    /// b0 back to a; each is scaled to a third of |a−b|. A zero-length chord normalises to a zero
    /// vector, which leaves the control point on its endpoint.
    /// </summary>
    static void Warmup(Vector3 a0, Vector3 a, Vector3 b, Vector3 b0, out Vector3 a1, out Vector3 b1)
    {
        var s = (Vector3.Distance(a, b)) / 3;

        var va = b - a0; va.Normalize();
        var vb = a - b0; vb.Normalize();

        a1 = a + va * s;
        b1 = b + vb * s;
    }

    /// <summary>
    /// Writes a's outgoing and b's incoming points for every curved channel; difficulty and colour
    /// need none because they are blended linearly.
    /// </summary>
    static public void Warmup(KeyFrame a0, KeyFrame a, KeyFrame b, KeyFrame b0)
    {
        Warmup(a0.BasePoint, a.BasePoint, b.BasePoint, b0.BasePoint, out a.BasePoint_a1, out b.BasePoint_b1);
        Warmup(a0.BaseDirection, a.BaseDirection, b.BaseDirection, b0.BaseDirection, out a.BaseDirection_a1, out b.BaseDirection_b1);
        Warmup(a0.BaseUp, a.BaseUp, b.BaseUp, b0.BaseUp, out a.BaseUp_a1, out b.BaseUp_b1);

        Warmup(a0.TrackWidth, a.TrackWidth, b.TrackWidth, b0.TrackWidth, out a.TrackWidth_a1, out b.TrackWidth_b1);
        Warmup(a0.Density, a.Density, b.Density, b0.Density, out a.Density_a1, out b.Density_b1);
        Warmup(a0.Roll, a.Roll, b.Roll, b0.Roll, out a.Roll_a1, out b.Roll_b1);
    }

    static public void Warmup(KeyFrame[] frames)
    {
        // Each frame gets its _a1 as the start of segment i and its _b1 as the end of segment i−1,
        // so the first frame's _b1 and the last frame's _a1 are never written. Where a neighbour
        // is missing, the segment's own frame stands in for it.
        int N = frames.Length - 1;

        for (int i = 0; i < N; ++i)
        {
            var f = frames[i];
            var t = frames[i + 1];

            var p = (i > 0) ? frames[i - 1] : f;
            var n = (i < N - 1) ? frames[i + 2] : t;

            Warmup(p, f, t, n);
        }
    }

    static public void Warmup(List<KeyFrame> frames)
    {
        // Same walk as the array overload, reading the list in place.
        int N = frames.Count - 1;

        for (int i = 0; i < N; ++i)
        {
            var f = frames[i];
            var t = frames[i + 1];

            var p = (i > 0) ? frames[i - 1] : f;
            var n = (i < N - 1) ? frames[i + 2] : t;

            Warmup(p, f, t, n);
        }
    }

    static float Lerp(float a, float b, float s)
    {
        return a + (b - a) * s;
    }

    // Bezier curves

    static public float Bezier(float a, float b, float s, float a1, float b1)
    {
        // Runs de Casteljau's steps on the points a, a1, b1, b: s=0 gives a, s=1 gives b, and s
        // outside 0..1 extrapolates. Example: a=3, a1=5, b1=7, b=9 and s=0.5 give 4, 6, 8, then 5,
        // 7, then 6.
        float A1 = a + (a1 - a) * s;
        float B1 = a1 + (b1 - a1) * s;
        float C1 = b1 + (b - b1) * s;

        float A2 = A1 + (B1 - A1) * s;
        float B2 = B1 + (C1 - B1) * s;

        return A2 + (B2 - A2) * s;
    }

    /// <summary>
    /// Runs the same steps on each axis and writes into result, so a caller's field is filled in
    /// place.
    /// </summary>
    static public void Bezier(Vector3 a, Vector3 b, float s, ref Vector3 result, Vector3 a1, Vector3 b1)
    {
        float Ax = a.x + (a1.x - a.x) * s;
        float Ay = a.y + (a1.y - a.y) * s;
        float Az = a.z + (a1.z - a.z) * s;

        float Bx = a1.x + (b1.x - a1.x) * s;
        float By = a1.y + (b1.y - a1.y) * s;
        float Bz = a1.z + (b1.z - a1.z) * s;

        float Cx = b1.x + (b.x - b1.x) * s;
        float Cy = b1.y + (b.y - b1.y) * s;
        float Cz = b1.z + (b.z - b1.z) * s;

        float Dx = Ax + (Bx - Ax) * s;
        float Dy = Ay + (By - Ay) * s;
        float Dz = Az + (Bz - Az) * s;

        float Ex = Bx + (Cx - Bx) * s;
        float Ey = By + (Cy - By) * s;
        float Ez = Bz + (Cz - Bz) * s;

        result.x = Dx + (Ex - Dx) * s;
        result.y = Dy + (Ey - Dy) * s;
        result.z = Dz + (Ez - Dz) * s;
    }

    /// <summary>
    /// Sets this frame to the curve's value at time t. Before the first frame or after the last
    /// one, it copies that end frame and keeps t as its Time.
    /// </summary>
    public void Bezier(KeyFrame[] frames, float t)
    {
        if (frames == null || frames.Length == 0)
            return;

        int N = frames.Length - 1;

        if (N == 0 || t <= frames[0].Time)
        {
            InitFrom(frames[0]); Time = t; return;
        }
        if (t >= frames[N].Time)
        {
            InitFrom(frames[N]); Time = t; return;
        }
        // There is no break here. When t equals a shared frame time, both neighbouring segments
        // match; the later one at s=0 gives the same values as the earlier one at s=1.
        for (int i = 0; i < N; ++i)
        {
            if (t < frames[i].Time || t > frames[i + 1].Time) continue;

            var A = frames[i];
            var B = frames[i + 1];

            float s = (t - A.Time) / (B.Time - A.Time);

            // The edge neighbours are fresh copies, so the mirrored base points set for the first
            // and last segment never change the shared frames.
            var A0 = (i > 1) ? frames[i - 1] : new KeyFrame(A);
            var B1 = (i < N - 1) ? frames[i + 2] : new KeyFrame(B);
            if (i == 0)
                A0.BasePoint = A.BasePoint - (B.BasePoint - A.BasePoint);
            if (i == N - 1)
                B1.BasePoint = B.BasePoint + (B.BasePoint - A.BasePoint);

            Bezier(A0, A, B, B1, s);
        }
    }

    /// <summary>
    /// Returns the segment index that holds t, scanning from startFrame. A t at or before the first
    /// frame gives 0 and a t at or after the last frame gives N. A t not found from startFrame
    /// onward also gives 0.
    /// </summary>
    static public int GetStartFrame(KeyFrame[] frames, float t, int startFrame)
    {
        if (frames == null || frames.Length == 0)
            return 0;

        int N = frames.Length - 1;

        if (N == 0 || t <= frames[0].Time)
            return 0;
        if (t >= frames[N].Time)
            return N;

        for (int i = startFrame; i < N; ++i)
        {
            if (t < frames[i].Time || t > frames[i + 1].Time) continue;
            return i;
        }
        return 0;
    }

    /// <summary>
    /// Scans from startFrame for the segment holding t, stores its index in nextStartFrame and
    /// returns the curved width; the queries below follow the same pattern. A t earlier than
    /// frames[startFrame].Time is never found. When nothing matches, the result is 0 and
    /// nextStartFrame is left unchanged; a null array throws at Length.
    /// </summary>
    static public float GetTrackWidth(KeyFrame[] frames, int startFrame, float t, ref int nextStartFrame)
    {
        int N = frames.Length - 1;

        for (int i = startFrame; i < N; ++i)
        {
            if (t < frames[i].Time || t > frames[i + 1].Time) continue;

            nextStartFrame = i;

            var A = frames[i];
            var B = frames[i + 1];

            float s = (t - A.Time) / (B.Time - A.Time);

            return Bezier(A.TrackWidth, B.TrackWidth, s, A.TrackWidth_a1, B.TrackWidth_b1);
        }
        return 0;
    }

    /// <summary>
    /// Same search as GetTrackWidth, evaluating the roll curve instead.
    /// </summary>
    static public float GetRoll(KeyFrame[] frames, int startFrame, float t, ref int nextStartFrame)
    {
        int N = frames.Length - 1;

        for (int i = startFrame; i < N; ++i)
        {
            if (t < frames[i].Time || t > frames[i + 1].Time) continue;

            nextStartFrame = i;

            var A = frames[i];
            var B = frames[i + 1];

            float s = (t - A.Time) / (B.Time - A.Time);

            return Bezier(A.Roll, B.Roll, s, A.Roll_a1, B.Roll_b1);
        }
        return 0;
    }
    /// <summary>
    /// Returns the colour band as (low, high). Example: BaseColor 0.9 with ColorRange 0.2 gives
    /// (0.7, 1), because 1.1 is clamped. When no segment matches, the full band (0, 1) is returned.
    /// </summary>
    static public KeyValuePair<float, float> GetColorRange(KeyFrame[] frames, int startFrame, float t, ref int nextStartFrame)
    {
        int N = frames.Length - 1;

        for (int i = startFrame; i < N; ++i)
        {
            if (t < frames[i].Time || t > frames[i + 1].Time) continue;

            nextStartFrame = i;

            var A = frames[i];
            var B = frames[i + 1];

            float s = (t - A.Time) / (B.Time - A.Time);

            var c = Lerp(A.BaseColor, B.BaseColor, s);
            var r = Lerp(A.ColorRange, B.ColorRange, s);

            return new KeyValuePair<float, float>(Mathf.Clamp01(c - r), Mathf.Clamp01(c + r));
        }
        return new KeyValuePair<float, float>(0, 1);
    }

    static public float GetDifficulty(KeyFrame[] frames, int startFrame, float t, ref int nextStartFrame)
    {
        int N = frames.Length - 1;

        for (int i = startFrame; i < N; ++i)
        {
            if (t < frames[i].Time || t > frames[i + 1].Time) continue;

            nextStartFrame = i;

            var A = frames[i];
            var B = frames[i + 1];

            float s = (t - A.Time) / (B.Time - A.Time);

            // Difficulty has no control points, so it is blended linearly.
            return Lerp(A.Difficulty, B.Difficulty, s);
        }
        return 0;
    }

    static public float GetDensity(KeyFrame[] frames, int startFrame, float t, ref int nextStartFrame)
    {
        int N = frames.Length - 1;

        for (int i = startFrame; i < N; ++i)
        {
            if (t < frames[i].Time || t > frames[i + 1].Time) continue;

            var A = frames[i];
            var B = frames[i + 1];

            float s = (t - A.Time) / (B.Time - A.Time);

            nextStartFrame = i;
            return Bezier(A.Density, B.Density, s, A.Density_a1, B.Density_b1);
        }
        return 0;
    }

    /// <summary>
    /// Rotates point (x,y,z) by angle radians about the line through (a,b,c) with direction
    /// (u,v,w). The formula expects a unit-length direction; any other length also scales the
    /// result.
    /// </summary>
    static void Rotate(float x, float y, float z, float a, float b, float c, float u, float v, float w, float angle, ref float rx, ref float ry, ref float rz)
    {
        var cosa = Mathf.Cos(angle);
        var sina = Mathf.Sin(angle);

        rx = (a * (v * v + w * w) - u * (b * v + c * w - u * x - v * y - w * z)) * (1 - cosa) + x * cosa + (-c * v + b * w - w * y + v * z) * sina;
        ry = (b * (u * u + w * w) - v * (a * u + c * w - u * x - v * y - w * z)) * (1 - cosa) + y * cosa + (c * u - a * w + w * x - u * z) * sina;
        rz = (c * (u * u + v * v) - w * (a * u + b * v - u * x - v * y - w * z)) * (1 - cosa) + z * cosa + (-b * u + a * v - v * x + u * y) * sina;
    }

    /// <summary>
    /// Same rotation with the line through the origin, so it turns a vector about the axis (u,v,w),
    /// which must be unit length.
    /// </summary>
    static public void Rotate(float x, float y, float z, float u, float v, float w, float angle, ref float rx, ref float ry, ref float rz)
    {
        var cosa = Mathf.Cos(angle);
        var sina = Mathf.Sin(angle);

        float a = 0, b = 0, c = 0;

        rx = (a * (v * v + w * w) - u * (b * v + c * w - u * x - v * y - w * z)) * (1 - cosa) + x * cosa + (-c * v + b * w - w * y + v * z) * sina;
        ry = (b * (u * u + w * w) - v * (a * u + c * w - u * x - v * y - w * z)) * (1 - cosa) + y * cosa + (c * u - a * w + w * x - u * z) * sina;
        rz = (c * (u * u + v * v) - w * (a * u + b * v - u * x - v * y - w * z)) * (1 - cosa) + z * cosa + (-b * u + a * v - v * x + u * y) * sina;
    }

    static public void GetPosition(List<KeyFrame> frames, int startFrame, float t, float lane, float laneWidth, float lanesCount, float jumpShift, float extraRoll,
        ref Vector3 fBasePoint, ref Vector3 fBaseDirection, ref Vector3 fBaseUp, ref Vector3 rolledUp, ref Vector3 extraRolledUp,
        ref int nextStartFrame)
    {
        // ToArray copies the list into a new array on every call.
        GetPosition(frames.ToArray(), startFrame, t, lane, laneWidth, lanesCount, jumpShift, extraRoll, ref fBasePoint, ref fBaseDirection, ref fBaseUp, 
            ref rolledUp, ref extraRolledUp, ref nextStartFrame);
    }

    /// <summary>
    /// Finds the segment holding t, builds the centre frame there, then walks |lane| lanes sideways
    /// to get the offset point and the rotated up vectors. If no segment from startFrame onward
    /// holds t, every output stays as passed in.
    /// </summary>
    static public void GetPosition(KeyFrame[] frames, int startFrame, float t, float lane, float laneWidth, float lanesCount, float jumpShift, float extraRoll,
        ref Vector3 fBasePoint, ref Vector3 fBaseDirection, ref Vector3 fBaseUp, ref Vector3 rolledUp, ref Vector3 extraRolledUp, 
        ref int nextStartFrame)
    {
        int N = frames.Length - 1;

        // A lane of 0 counts as negative, but its walk takes no steps, so the point stays on the
        // centre line.
        int laneDir = lane > 0 ? 1 : -1;

        for (int i = startFrame; i < N; ++i)
        {
            var A = frames[i];
            var B = frames[i + 1];

            if (t < A.Time || t > B.Time) continue;

            nextStartFrame = i;

            float s = (t - A.Time) / (B.Time - A.Time);

            float roll = Bezier(A.Roll, B.Roll, s, A.Roll_a1, B.Roll_b1);

            // With roll 1 the walk below turns 2π across lanesCount lanes, so this cap limits the
            // curl to one full turn over that many lanes.
            if (roll > 1)
                roll = 1f;

            Bezier(A.BasePoint, B.BasePoint, s, ref fBasePoint, A.BasePoint_a1, B.BasePoint_b1);
            Bezier(A.BaseDirection, B.BaseDirection, s, ref fBaseDirection, A.BaseDirection_a1, B.BaseDirection_b1);
            Bezier(A.BaseUp, B.BaseUp, s, ref fBaseUp, A.BaseUp_a1, B.BaseUp_b1);

            float d = 1;

            float localX = laneWidth * laneDir;
            float localZ = laneWidth;
            float localA = 0;
            float localB = 0;

            // The rotation below needs a unit axis, and the side vector must be square to both
            // direction and up. For that reason direction and up are normalised and up is rebuilt
            // perpendicular to direction.
            fBaseDirection.Normalize();
            fBaseUp.Normalize();

            // For direction (0,0,1) and up (0,1,0) this gives (-1,0,0). With roll 0 a positive
            // lane therefore moves toward +x: localA ends at −lane·laneWidth, so cx is
            // +lane·laneWidth.
            var sright = Vector3.Cross(fBaseDirection, fBaseUp);
            sright.Normalize();
            fBaseUp = Vector3.Cross(sright, fBaseDirection); fBaseUp.Normalize();

            float cx = 0, cy = 0, cz = 0;
            Vector3 realUp = fBaseUp;

            float angle = 0;
            // Walks the lanes in unit steps. Each step adds half its turn before the move and half
            // after it, so its heading is taken at the step's middle, and a full step turns
            // 2π·roll/lanesCount. While the total turn stays below π, localB grows, lifting both
            // sides toward up. The last step is cut to the leftover fraction: lane 2.5 scales
            // width and roll by 0.5 on its third step, while a whole lane such as 2 is never cut.
            for (float tt = 0; tt < lane * laneDir; tt += d)
            {
                if (tt > lane * laneDir - d)
                {
                    localX *= (lane * laneDir - tt) / d;
                    localZ *= (lane * laneDir - tt) / d;
                    roll *= (lane * laneDir - tt) / d;
                }
                angle += Mathf.PI * d * roll / lanesCount;

                localA -= Mathf.Cos(angle) * localX * d;
                localB += Mathf.Sin(angle) * localZ * d;

                angle += Mathf.PI * d * roll / lanesCount;
            }

            // Adds the extra roll, given in degrees, to the lane's own turn in radians.
            float shiftAngle = extraRoll * Mathf.Deg2Rad + laneDir * angle;

            cx = localA * sright.x + localB * realUp.x;
            cy = localA * sright.y + localB * realUp.y;
            cz = localA * sright.z + localB * realUp.z;

            // rolledUp is the track's up turned about the direction by the lane's curl.
            Rotate(fBaseUp.x, fBaseUp.y, fBaseUp.z,
                fBaseDirection.x, fBaseDirection.y, fBaseDirection.z,
                laneDir * angle, ref rolledUp.x, ref rolledUp.y, ref rolledUp.z);

            Rotate(fBaseUp.x, fBaseUp.y, fBaseUp.z,
                fBaseDirection.x, fBaseDirection.y, fBaseDirection.z,
                shiftAngle, ref extraRolledUp.x, ref extraRolledUp.y, ref extraRolledUp.z);

            // The point moves by the sideways offset, then jumpShift units against rolledUp.
            fBasePoint.x += cx - rolledUp.x * jumpShift;
            fBasePoint.y += cy - rolledUp.y * jumpShift;
            fBasePoint.z += cz - rolledUp.z * jumpShift;

            return;
        }
    }

    /// <summary>
    /// Repeats GetPosition's lane walk on a frame the caller has already built, with no segment
    /// search and no roll cap; side plays the part of sright. These steps have no π factor, so an
    /// fRoll of π times GetPosition's roll gives the same angles. Only the point is written back to
    /// the caller.
    /// </summary>
    static public void GetPositionFast(float lane, float laneWidth, float lanesCount, float fRoll, Vector3 dir, Vector3 up, Vector3 side, float jumpShift,
        ref Vector3 fBasePoint)
    {
        int laneDir = lane > 0 ? 1 : -1;

        float d = 1;

        float localX = laneWidth * laneDir;
        float localZ = laneWidth;
        float localA = 0;
        float localB = 0;

        float cx = 0, cy = 0, cz = 0;

        float angle = 0;
        for (float t = 0; t < lane * laneDir; t += d)
        {
            if (t > lane * laneDir - d)
            {
                localX *= (lane * laneDir - t) / d;
                localZ *= (lane * laneDir - t) / d;
                fRoll *= (lane * laneDir - t) / d;
            }
            angle += d * fRoll / lanesCount;

            localA -= Mathf.Cos(angle) * localX * d;
            localB += Mathf.Sin(angle) * localZ * d;

            angle += d * fRoll / lanesCount;
        }

        cx = localA * side.x + localB * up.x;
        cy = localA * side.y + localB * up.y;
        cz = localA * side.z + localB * up.z;

        float rx = 0, ry = 0, rz = 0;
        Rotate(up.x, up.y, up.z,
            dir.x, dir.y, dir.z,
            laneDir * angle, ref rx, ref ry, ref rz);

        fBasePoint.x += cx - rx * jumpShift;
        fBasePoint.y += cy - ry * jumpShift;
        fBasePoint.z += cz - rz * jumpShift;
    }
}
