/*
 * Keeps a shape's model-space geometry in 16.16 fixed point and places it in the world through a
 * 3x4 matrix read from an abstract pose. The world centre, vertices, face normals and bounding box
 * are cached until that matrix changes. ShapeCollision holds a static list of enabled colliders
 * and answers segment and point queries against it. Each query first culls shapes with a
 * bounding-sphere test, then runs the exact test chosen by the shape's CollisionType: box slabs,
 * projected polygon faces, a terrain quadtree, or the sphere itself. Hits come back by shortening
 * the passed ray and through the static g_hitNormal and g_segmentNormal, so a caller must read the
 * normal before the next query overwrites it.
 */
using System;
using UnityEngine;
using Math = System.Math;

namespace Demech2 {
    public abstract class Shape {
        /// <summary>
        /// Dynamic is fixed at construction; a non-dynamic shape reads its pose once and is never
        /// re-placed after that.
        /// </summary>
        protected Shape( bool p_dynamic ) {
            Dynamic = p_dynamic;
        }

        public int       Kind;
        public int       Owner;
        public int       PartId;
        /// <summary>
        /// Starts as CollideWithNone, which EnableShapeCollision refuses, so a shape needs another
        /// type (see SetShapeCollisionType) before it can join the collider list.
        /// </summary>
        public int       CollisionType = (int)Demech2.CollisionType.CollideWithNone;
        /// <summary>
        /// Mirrors membership in ShapeCollision's collider list; Enable and Disable check it so a
        /// shape is not added twice or removed when absent.
        /// </summary>
        public bool      Collides;
        public int       Flags;
        public int       LoadFlags;
        public readonly  bool Dynamic;
        /// <summary>
        /// Read only by EnableShapeCollision, and only for TerrainCollision shapes that have no
        /// quadtree yet.
        /// </summary>
        public bool      BuildQuadtreeOnEnable;
        /// <summary>
        /// When set, PlaceFx keeps each axis's scale from the pose but drops its rotation.
        /// </summary>
        public bool      FacesEye;

        /// <summary>
        /// Until a subclass sets this, PlaceFx does nothing and the cached world data keeps its
        /// defaults.
        /// </summary>
        protected bool hasPose;
        /// <summary>
        /// Each face is an index list into the vertex arrays; face i pairs with fxModelNormals[i],
        /// so that array needs at least faces.Length entries.
        /// </summary>
        protected ushort[][] faces;
        protected FixVec[]   fxModelVertices;
        protected FixVec[]   fxModelNormals;
        protected FixVec    fxModelCenter;

        /// <summary>
        /// Bounding-sphere radius around FxCenter, compared directly with world-space distances and
        /// not scaled by the pose; zero or less makes RayShapeDistance skip the shape for segment
        /// queries.
        /// </summary>
        public long      FxRadius;

        public ushort[][] Faces { get { return faces; } }
        public int        KindType { get { return Kind & (int)ShapeKind.TypeMask; } }

        /// <summary>
        /// Row-major 3x4 affine matrix in 16.16: entries 0-2, 4-6 and 8-10 are the linear part;
        /// entries 3, 7 and 11 are the translation.
        /// </summary>
        private readonly long[] fxMatrix = new long[12];
        private bool fxPlaced;

        private FixVec   fxCenter;
        private FixVec[] fxWorldVertices;
        private FixVec[] fxWorldNormals;
        /// <summary>
        /// Cleared whenever the matrix changes, so the box and the world arrays are rebuilt lazily
        /// on their next access.
        /// </summary>
        private bool fxBoxValid;
        private bool fxVerticesValid;
        private FixVec fxBoxMin, fxBoxMax;

        /// <summary>The quadtree used for terrain collision.</summary>
        public QuadtreeNode Quadtree;

        /// <summary>Returns the current world transform used to place the shape.</summary>
        protected abstract WorldPose ReadWorldPose();

        public abstract bool InScene { get; }

        /// <summary>
        /// Runs at the top of every world-space accessor. It compares the current pose with the
        /// cached matrix, and only a real change recomputes the centre and invalidates the other
        /// caches.
        /// </summary>
        private void PlaceFx()
        {
            if ( !hasPose )
                return;
            if ( fxPlaced && !Dynamic )
                return;    // Non-dynamic shapes are placed only once.

            WorldPose pose = ReadWorldPose();
            long[] m = {
                pose.M00, pose.M01, pose.M02, pose.Translation.X,
                pose.M10, pose.M11, pose.M12, pose.Translation.Y,
                pose.M20, pose.M21, pose.M22, pose.Translation.Z,
            };
            // Replaces each column of the linear part with its length on the diagonal: a column 0
            // of (0, 2, 0), a quarter turn with scale 2, becomes (2, 0, 0), keeping the scale
            // without the rotation.
            if ( FacesEye )
                for ( int c = 0; c < 3; c++ ) {
                    long len = Fixed.Length16( m[ c ], m[ 4 + c ], m[ 8 + c ] );
                    for ( int r = 0; r < 3; r++ )
                        m[ r * 4 + c ] = r == c ? len : 0;
                }

            // The first placement counts as a change even when the pose matches the array's
            // initial contents.
            bool changed = !fxPlaced;
            for ( int i = 0; i < 12; i++ )
                if ( fxMatrix[ i ] != m[ i ] )
                    changed = true;
            Array.Copy( m, fxMatrix, 12 );
            if ( !changed )
                return;

            fxPlaced = true;
            // Only the centre is recomputed now; vertices, normals and the box wait for their
            // accessors.
            fxCenter = Place( fxModelCenter );
            fxBoxValid = fxVerticesValid = false;
        }

        /// <summary>Transforms a point in fixed point, 16-bit fraction.</summary>
        private FixVec Place( FixVec p_v ) {
            // With fixed-point products, the model point (65536, 0, 0), which is 1.0 on X, maps to
            // the first column plus the translation.
            return new FixVec(
                Fixed.Mul16L( fxMatrix[ 0 ], p_v.X ) + Fixed.Mul16L( fxMatrix[ 1 ], p_v.Y ) + Fixed.Mul16L( fxMatrix[ 2 ], p_v.Z ) + fxMatrix[ 3 ],
                Fixed.Mul16L( fxMatrix[ 4 ], p_v.X ) + Fixed.Mul16L( fxMatrix[ 5 ], p_v.Y ) + Fixed.Mul16L( fxMatrix[ 6 ], p_v.Z ) + fxMatrix[ 7 ],
                Fixed.Mul16L( fxMatrix[ 8 ], p_v.X ) + Fixed.Mul16L( fxMatrix[ 9 ], p_v.Y ) + Fixed.Mul16L( fxMatrix[ 10 ], p_v.Z ) + fxMatrix[ 11 ] );
        }

        /// <summary>
        /// Transforms a normal by the linear part with each axis's scale divided out first.
        /// Dividing component k by the length of column k and then multiplying by the matrix
        /// applies only the rotation when each column is a rotated axis times a scale. A
        /// zero-length column zeroes that component, and the result is not renormalised.
        /// </summary>
        private FixVec Rotate( FixVec p_v ) {
            long len0 = Fixed.Length16( fxMatrix[ 0 ], fxMatrix[ 4 ], fxMatrix[ 8 ] );
            long len1 = Fixed.Length16( fxMatrix[ 1 ], fxMatrix[ 5 ], fxMatrix[ 9 ] );
            long len2 = Fixed.Length16( fxMatrix[ 2 ], fxMatrix[ 6 ], fxMatrix[ 10 ] );
            long n0 = len0 > 0 ? Fixed.Div16L( p_v.X, len0 ) : 0;
            long n1 = len1 > 0 ? Fixed.Div16L( p_v.Y, len1 ) : 0;
            long n2 = len2 > 0 ? Fixed.Div16L( p_v.Z, len2 ) : 0;
            return new FixVec(
                Fixed.Mul16L( fxMatrix[ 0 ], n0 ) + Fixed.Mul16L( fxMatrix[ 1 ], n1 ) + Fixed.Mul16L( fxMatrix[ 2 ], n2 ),
                Fixed.Mul16L( fxMatrix[ 4 ], n0 ) + Fixed.Mul16L( fxMatrix[ 5 ], n1 ) + Fixed.Mul16L( fxMatrix[ 6 ], n2 ),
                Fixed.Mul16L( fxMatrix[ 8 ], n0 ) + Fixed.Mul16L( fxMatrix[ 9 ], n1 ) + Fixed.Mul16L( fxMatrix[ 10 ], n2 ) );
        }

        public FixVec FxCenter {
            get { PlaceFx(); return fxCenter; }
        }

        /// <summary>
        /// Rebuilds world vertices and face normals together, reusing the arrays when their sizes
        /// still match; fxWorldNormals is only current after this getter has run.
        /// </summary>
        public FixVec[] FxWorldVertices {
            get {
                PlaceFx();
                if ( fxVerticesValid )
                    return fxWorldVertices;
                if ( fxWorldVertices == null || fxWorldVertices.Length != fxModelVertices.Length )
                    fxWorldVertices = new FixVec[ fxModelVertices.Length ];
                for ( int i = 0; i < fxModelVertices.Length; i++ )
                    fxWorldVertices[ i ] = Place( fxModelVertices[ i ] );
                if ( fxWorldNormals == null || fxWorldNormals.Length != faces.Length )
                    fxWorldNormals = new FixVec[ faces.Length ];
                for ( int i = 0; i < faces.Length; i++ )
                    fxWorldNormals[ i ] = Rotate( fxModelNormals[ i ] );
                fxVerticesValid = true;
                return fxWorldVertices;
            }
        }

        public FixVec[] FxWorldNormals {
            // Reads FxWorldVertices only for its side effect of refreshing fxWorldNormals.
            get { FixVec[] vertices = FxWorldVertices; return fxWorldNormals; }
        }

        /// <summary>
        /// Computes the axis-aligned box of the world vertices, cached until the matrix changes. It
        /// returns false with both corners zero when the shape has no vertices, and the box and
        /// column tests treat that as no hit.
        /// </summary>
        public bool EnsureBoundBox( out FixVec p_min, out FixVec p_max ) {
            PlaceFx();
            if ( !fxBoxValid ) {
                FixVec[] vertices = FxWorldVertices;
                if ( vertices.Length == 0 ) { p_min = p_max = FixVec.Zero; return false; }
                fxBoxMin = fxBoxMax = vertices[ 0 ];
                foreach ( FixVec v in vertices ) {
                    fxBoxMin = new FixVec( Math.Min( fxBoxMin.X, v.X ), Math.Min( fxBoxMin.Y, v.Y ), Math.Min( fxBoxMin.Z, v.Z ) );
                    fxBoxMax = new FixVec( Math.Max( fxBoxMax.X, v.X ), Math.Max( fxBoxMax.Y, v.Y ), Math.Max( fxBoxMax.Z, v.Z ) );
                }
                fxBoxValid = true;
            }
            p_min = fxBoxMin; p_max = fxBoxMax;
            // World and model vertex arrays have the same length, so on the cached path this gives
            // the same answer as the empty check above.
            return fxModelVertices.Length != 0;
        }

        /// <summary>
        /// Returns the +X unit vector (1.0 in 16.16) for faces with fewer than three indices or
        /// whose vertices all coincide. For larger polygons it anchors on the longest edge and
        /// picks a third vertex that makes a large enough triangle, which avoids the tiny cross
        /// products of short or nearly collinear edges.
        /// </summary>
        public static FixVec ComputeFaceNormal( FixVec[] p_vertices, ushort[] p_indices ) {
            FixVec normal = new FixVec( 1L << 16, 0, 0 );
            if ( p_indices.Length == 3 )
                ComputeTriangleNormal( p_vertices[ p_indices[ 0 ] ], p_vertices[ p_indices[ 1 ] ], p_vertices[ p_indices[ 2 ] ], out normal );
            else if ( p_indices.Length > 3 ) {
                long longest = 0; int a = -1, b = -1;
                // Starting from the first index makes the first pair the closing edge from the
                // last vertex back to the first, so every edge is visited once.
                int last = p_indices[ 0 ];
                for ( int i = p_indices.Length; i-- > 0; ) {
                    int index = p_indices[ i ];
                    long len = ( p_vertices[ last ] - p_vertices[ index ] ).ApproxLength;
                    if ( len > longest ) { longest = len; a = index; b = last; }
                    last = index;
                }
                if ( longest > 0 ) {
                    // Starting at -1 lets the first candidate win even when its triangle has zero
                    // area.
                    long area = -1;
                    for ( int i = p_indices.Length; i-- > 0; ) {
                        int index = p_indices[ i ];
                        if ( index == a || index == b ) continue;
                        long twice = ComputeTriangleNormal( p_vertices[ a ], p_vertices[ b ], p_vertices[ index ], out FixVec candidate );
                        if ( twice > area ) {
                            normal = candidate; area = twice;
                            // The value compared is the cross-product length from
                            // ComputeTriangleNormal shifted to whole units, so the scan stops at
                            // the first triangle above 16.
                            if ( area > 16 ) break;   // good enough
                        }
                    }
                }
            }
            return normal;
        }

        /// <summary>
        /// Uses (p2 - p1) x (p1 - p0), the negated right-hand cross product of the two edges, as
        /// the normal direction, and returns its length, which is twice the triangle's area. All
        /// three components are halved together until each is below 2^30. That keeps the sum of
        /// three squares under 3 * 2^60, inside a long, and halving does not change the direction.
        /// </summary>
        private static long ComputeTriangleNormal( FixVec p_0, FixVec p_1, FixVec p_2, out FixVec p_normal ) {
            long nx = -( Fixed.Mul16L( p_2.Z - p_1.Z, p_1.Y - p_0.Y ) - Fixed.Mul16L( p_1.Z - p_0.Z, p_2.Y - p_1.Y ) );
            long ny = -( Fixed.Mul16L( p_1.Z - p_0.Z, p_2.X - p_1.X ) - Fixed.Mul16L( p_2.Z - p_1.Z, p_1.X - p_0.X ) );
            long nz = -( Fixed.Mul16L( p_1.X - p_0.X, p_2.Y - p_1.Y ) - Fixed.Mul16L( p_1.Y - p_0.Y, p_2.X - p_1.X ) );

            int shift = 0;
            while ( Math.Abs( nx ) >= 1u << 30 || Math.Abs( ny ) >= 1u << 30 || Math.Abs( nz ) >= 1u << 30 ) {
                nx >>= 1; ny >>= 1; nz >>= 1; shift++;
            }
            long len = Fixed.Sqrt( nx * nx + ny * ny + nz * nz );
            // A degenerate triangle with a zero-length cross product gives a zero normal rather
            // than a unit one.
            p_normal = len > 0 ? new FixVec( ( nx << 16 ) / len, ( ny << 16 ) / len, ( nz << 16 ) / len ) : FixVec.Zero;
            // Undoes the halving and drops 16 fraction bits, so ComputeFaceNormal compares the
            // lengths as whole numbers.
            return len << shift >> 16;
        }
    }

    public static class ShapeCollision {
        /// <summary>
        /// Queries scan this list front to back and keep the first of equally near results, so list
        /// order breaks ties.
        /// </summary>
        private static readonly System.Collections.Generic.List<Shape> g_colliders = new System.Collections.Generic.List<Shape>();
        public static System.Collections.Generic.IEnumerable<Shape> g_sceneShapes = Array.Empty<Shape>();
        /// <summary>
        /// Sentinel distance meaning no hit or culled; every real result is compared strictly below
        /// it.
        /// </summary>
        public const long Max = ( 1L << 61 ) - 1;
        /// <summary>
        /// Each per-shape test that hits writes g_hitNormal. g_segmentNormal keeps the normal of
        /// the best segment hit, because later shapes in the same scan overwrite g_hitNormal.
        /// </summary>
        public static FixVec g_hitNormal, g_segmentNormal;

        public static System.Collections.Generic.IReadOnlyList<Shape> Colliders {
            get { return g_colliders; }
        }

        public static System.Collections.Generic.IEnumerable<Shape> AllShapes {
            get { return g_sceneShapes; }
        }

        /// <summary>
        /// Rebuilds the list with p_shapes first, in their given order and marked as colliding,
        /// followed by the earlier colliders not in p_shapes in their old order. Contains is a
        /// linear scan, so the cost grows with both list sizes. Unlike EnableShapeCollision, this
        /// does not check CollisionType.
        /// </summary>
        public static void RestoreColliders<T>( System.Collections.Generic.List<T> p_shapes ) where T : Shape {
            System.Collections.Generic.List<Shape> collidersCopy = new System.Collections.Generic.List<Shape>();

            foreach ( Shape s in g_colliders )
                if ( !( s is T ) || !p_shapes.Contains( (T)s ) )
                    collidersCopy.Add( s );

            g_colliders.Clear();
            foreach ( T s in p_shapes ) {
                s.Collides = true;
                g_colliders.Add( s );
            }

            g_colliders.AddRange( collidersCopy );
        }

        public static void ClearColliders() {
            g_colliders.Clear();
        }

        public static void AddSceneShape( Shape p_shape, bool p_collides ) {
            // Resetting the flag first keeps EnableShapeCollision's early return from skipping a
            // shape that carries a stale true value.
            p_shape.Collides = false;
            if ( p_collides )
                EnableShapeCollision( p_shape );
        }

        public static void SetShapeCollisionType( Shape p_shape, int p_type ) {
            // The type is stored before enabling so EnableShapeCollision sees the new value.
            // Switching between two non-none types on a shape that already collides keeps its list
            // position and builds no quadtree, because EnableShapeCollision returns early.
            p_shape.CollisionType = p_type;
            if ( p_type == (int)CollisionType.CollideWithNone )
                DisableShapeCollision( p_shape );
            else
                EnableShapeCollision( p_shape );
        }

        public static void EnableShapeCollision( Shape p_shape ) {
            if ( p_shape == null || p_shape.Collides || p_shape.CollisionType == (int)CollisionType.CollideWithNone )
                return;

            p_shape.Collides = true;
            // Inserting at the front means the most recently enabled shape is scanned first and
            // wins ties.
            g_colliders.Insert( 0, p_shape );
            // A terrain quadtree is built here at most once, on the first enable that finds none.
            if ( p_shape.BuildQuadtreeOnEnable && p_shape.Quadtree == null && p_shape.CollisionType == (int)CollisionType.TerrainCollision )
                Quadtree.BuildShapeQuadtree( p_shape );
        }

        public static void DisableShapeCollision( Shape p_shape ) {
            if ( p_shape == null || !p_shape.Collides )
                return;
            p_shape.Collides = false;
            // List.Remove drops only the first match.
            g_colliders.Remove( p_shape );
        }

        /// <summary>
        /// Finds the nearest enabled shape the segment hits; on success p_ray is shortened to end
        /// at the hit, and on failure it is left unchanged. A host override, when active, replaces
        /// the whole scan. Scenery shapes owned by p_exclude are skipped, and a negative p_exclude
        /// skips every scenery shape.
        /// </summary>
        public static bool TestSegmentCollision( ref CollisionRay p_ray, out Shape p_hit, int p_exclude ) {
            ISegmentTestHost segmentHost = Host.SegmentTest;
            if ( segmentHost != null && segmentHost.UseOverride )
                return segmentHost.TestSegment( ref p_ray, out p_hit, p_exclude, false );

            Shape hitShape = null;
            long rayLength = Max;
            // Only meaningful when `hitShape != null`.
            CollisionRay bestRay = default( CollisionRay );
            // A zero-length segment becomes a point query at its start, which does not apply
            // p_exclude.
            if ( p_ray.GetRayLength() <= 0 )
                return TestPointCollision( p_ray.Start, out p_hit );

            for ( int i = 0; i < g_colliders.Count; i++ ) {
                Shape shape = g_colliders[ i ];
                if ( ( shape.Kind & (int)ShapeKind.Scenery ) != 0 && ( shape.Owner == p_exclude || p_exclude < 0 ) )
                    continue;
                // The sphere estimate never exceeds the true entry distance, so a shape whose
                // estimate cannot beat the current best is skipped without the exact test.
                long boundDistance = RayShapeDistance( shape, ref p_ray );
                if ( boundDistance >= rayLength )
                    continue;
                // Each test runs on a copy because a test may shorten the ray even for a hit that
                // a nearer shape later beats.
                CollisionRay ray = p_ray;
                if ( !TestShapeRay( shape, ref ray, boundDistance ) )
                    continue;
                long distance = ray.GetRayLength();
                if ( distance < rayLength ) {
                    rayLength = distance; bestRay = ray; hitShape = shape;
                    g_segmentNormal = g_hitNormal;
                }
            }
            p_hit = hitShape;
            if ( hitShape == null )
                return false;
            p_ray = bestRay;
            return true;
        }

        /// <summary>
        /// Runs the same nearest-hit scan as TestSegmentCollision, but skips every shape with the
        /// Scenery kind bit and every UseBottomFaces shape, and passes -1 and true to the override.
        /// </summary>
        public static bool TestSceneryCollision( ref CollisionRay p_ray, out Shape p_hit ) {
            ISegmentTestHost segmentHost = Host.SegmentTest;
            if ( segmentHost != null && segmentHost.UseOverride )
                return segmentHost.TestSegment( ref p_ray, out p_hit, -1, true );

            Shape hitShape = null;
            long rayLength = Max;
            CollisionRay bestRay = default( CollisionRay );   // see TestSegmentCollision
            if ( p_ray.GetRayLength() <= 0 )
                return TestPointCollision( p_ray.Start, out p_hit );

            for ( int i = 0; i < g_colliders.Count; i++ ) {
                Shape shape = g_colliders[ i ];
                if ( ( shape.Kind & (int)ShapeKind.Scenery ) != 0 || shape.CollisionType == (int)CollisionType.UseBottomFaces )
                    continue;
                long boundDistance = RayShapeDistance( shape, ref p_ray );
                if ( boundDistance >= rayLength )
                    continue;
                CollisionRay ray = p_ray;
                if ( !TestShapeRay( shape, ref ray, boundDistance ) )
                    continue;
                // As in TestSegmentCollision, a hit replaces the best one only when it is nearer.
                long distance = ray.GetRayLength();
                if ( distance < rayLength ) {
                    rayLength = distance; bestRay = ray; hitShape = shape;
                    g_segmentNormal = g_hitNormal;
                }
            }
            p_hit = hitShape;
            if ( hitShape == null )
                return false;
            p_ray = bestRay;
            return true;
        }

        /// <summary>
        /// Only the one shape with the nearest centre, among those whose bounding sphere strictly
        /// contains the point, gets the exact test. If that shape rejects the point, no other shape
        /// is tried.
        /// </summary>
        public static bool TestPointCollision( FixVec p_at, out Shape p_hit ) {
            p_hit = FindNearestShape( p_at );
            return p_hit != null && TestShapePoint( p_hit, p_at );
        }

        private static Shape FindNearestShape( FixVec p_at ) {
            Shape nearest = null;
            long shortest = Max;
            foreach ( Shape shape in g_colliders ) {
                long distance = ApproximateShapeDistance( shape, p_at );
                if ( distance < shortest ) {
                    shortest = distance;
                    nearest = shape;
                }
            }
            return nearest;
        }

        /// <summary>
        /// Returns the approximate distance to the centre when p_at is strictly inside the bounding
        /// sphere, and Max otherwise. The per-axis range check rejects far points before the
        /// squared test, so Dot is never computed on large deltas. A zero radius never passes,
        /// because r*r - |d|^2 &gt; 0 must hold.
        /// </summary>
        private static long ApproximateShapeDistance( Shape p_shape, FixVec p_at ) {
            FixVec delta = p_shape.FxCenter - p_at;
            long radius = p_shape.FxRadius;
            if ( radius >= delta.X && -radius <= delta.X && radius >= delta.Y && -radius <= delta.Y && radius >= delta.Z && -radius <= delta.Z &&
                    Fixed.Mul16L( radius, radius ) - FixVec.Dot( delta, delta ) > 0 )
                return delta.ApproxLength;
            return Max;
        }

        /// <summary>
        /// Estimates how far along the ray it enters the bounding sphere; it returns Max when the
        /// sphere is missed, lies behind the start, or begins past the ray's end. With t the
        /// distance to the point nearest the centre and c2 = |delta|^2 - r^2, the sphere is hit
        /// when t^2 &gt;= c2, and the estimate t - r never exceeds the true entry. Example: start
        /// at the origin, ray along +X of length 20, centre (10, 3, 0), r 5: c2 = 109 - 25 = 84, t
        /// = 10, t^2 - c2 = 16, result 5 against a true entry of 6.
        /// </summary>
        private static long RayShapeDistance( Shape p_shape, ref CollisionRay p_ray ) {
            long r = p_shape.FxRadius;
            if ( r <= 0 )
                return Max;
            FixVec center = p_shape.FxCenter;
            FixVec delta = new FixVec( center.X - p_ray.m_x0, center.Y - p_ray.m_y0, center.Z - p_ray.m_z0 );
            long distanceSq = FixVec.Dot( delta, delta ) - Fixed.Mul16L( r, r );
            // A start inside the sphere returns the marker 10.0 (10 << 16), which EndRayAtShape
            // recognises to take the normal from the start point.
            if ( distanceSq < 0 )
                return 10 << 16;

            // Divided by m_length below, this becomes the projection of delta onto the ray; a
            // negative value means the centre is behind the start.
            long halfBeam = FixVec.Dot( delta, new FixVec( p_ray.m_dx, p_ray.m_dy, p_ray.m_dz ) );
            if ( halfBeam < 0 )
                return Max;

            halfBeam = Fixed.Div16L( halfBeam, p_ray.m_length );
            long halfBeamSquared = Fixed.Mul16L( halfBeam, halfBeam );
            if ( halfBeamSquared - distanceSq < 0 )
                return Max;

            halfBeam -= r;
            // An entry before the start clamps to zero, which EndRayAtShape reads as keeping the
            // full length.
            if ( halfBeam < 0 )
                return 0;
            if ( halfBeam < p_ray.GetRayLength() )
                return halfBeam;
            return Max;
        }

        /// <summary>
        /// Runs the exact test for the shape's CollisionType; a passing test leaves r ending at the
        /// hit and g_hitNormal set. A zero-length ray passes without change. Types not listed treat
        /// the bounding sphere itself as the shape.
        /// </summary>
        private static bool TestShapeRay( Shape p_shape, ref CollisionRay r, long p_distance ) {
            if ( r.GetRayLength() <= 0 )
                return true;

            switch ( p_shape.CollisionType ) {
                case (int)CollisionType.CollideWithBox:
                case (int)CollisionType.CollideWithColumn:
                    return TestRayBox( p_shape, ref r );
                case (int)CollisionType.FacesCollision:
                case (int)CollisionType.RayFacesCollision:
                    return TestRayFaces( p_shape, ref r );
                case (int)CollisionType.CollideWithNone:
                    return false;
                case (int)CollisionType.TerrainCollision:
                    return Quadtree.TestQuadtreeRay( p_shape.Quadtree, p_shape, ref r );
                default:
                    EndRayAtShape( p_shape, ref r, p_distance );
                    return true;
            }
        }

        /// <summary>
        /// A distance of zero leaves the ray length as it is. The normal points from the centre to
        /// the ray's start when the start was inside the sphere (the 10 &lt;&lt; 16 marker), and to
        /// its end otherwise.
        /// </summary>
        private static void EndRayAtShape( Shape p_shape, ref CollisionRay p_ray, long p_distance ) {
            if ( p_distance > 0 )
                p_ray.SetRayLength( p_distance );
            g_hitNormal = ( p_distance == 10 << 16 ? p_ray.Start : p_ray.End ) - p_shape.FxCenter;
            g_hitNormal = g_hitNormal.NormalizeGuarded();
        }

        /// <summary>
        /// Box needs the point inside the box, Column only inside its XZ footprint at any height,
        /// Faces and Terrain use face planes, and any other type accepts a point already inside the
        /// bounding sphere.
        /// </summary>
        private static bool TestShapePoint( Shape p_shape, FixVec p_at ) {
            switch ( p_shape.CollisionType ) {
                case (int)CollisionType.CollideWithBox: {
                    ClassifyPointInBox( p_shape, p_at, out bool inside, out bool inColumn, out long top );
                    // The column and top outputs are not used here.
                    return inside;
                }
                case (int)CollisionType.CollideWithColumn:
                    return TestPointInBoxColumn( p_shape, p_at );
                case (int)CollisionType.FacesCollision:
                    return TestPointAboveFaces( p_shape, p_at );
                case (int)CollisionType.CollideWithNone:
                    return false;
                case (int)CollisionType.TerrainCollision:
                    return TestPointTerrain( p_shape, p_at );
                default:
                    return true;
            }
        }

        /// <summary>
        /// Outside the XZ footprint, or for a shape with no vertices, every output stays false or
        /// zero.
        /// </summary>
        private static void ClassifyPointInBox( Shape p_shape, FixVec p_at, out bool p_inside, out bool p_inColumn, out long p_top ) {
            p_inside = p_inColumn = false;
            p_top = 0;
            if ( !p_shape.EnsureBoundBox( out FixVec min, out FixVec max ) )
                return;
            if ( p_at.X >= min.X && p_at.X <= max.X && p_at.Z >= min.Z && p_at.Z <= max.Z ) {
                p_inColumn = true;
                p_top = max.Y;
                p_inside = p_at.Y >= min.Y && p_at.Y <= max.Y;
            }
        }

        private static bool TestPointInBoxColumn( Shape p_shape, FixVec p_at ) {
            return p_shape.EnsureBoundBox( out FixVec min, out FixVec max )
                    && p_at.X >= min.X && p_at.X <= max.X && p_at.Z >= min.Z && p_at.Z <= max.Z;
        }

        /// <summary>
        /// Slab test: ClipRaySlab returning true means the ray misses that axis's slab; otherwise
        /// enter and exit are where it crosses the two planes. The latest enter and the earliest
        /// exit across the three axes bound the overlap, and the axis with the latest enter
        /// supplies the normal. Enter is clamped to zero, so a start inside the box ends the ray at
        /// its start.
        /// </summary>
        private static bool TestRayBox( Shape p_shape, ref CollisionRay p_ray ) {
            if ( !p_shape.EnsureBoundBox( out FixVec min, out FixVec max ) )
                return false;
            long enter, exit;
            if ( CollisionRay.ClipRaySlab( p_ray.m_x0, p_ray.m_dirX, min.X, max.X, out enter, out exit ) )
                return false;
            int axis = 0;
            if ( CollisionRay.ClipRaySlab( p_ray.m_y0, p_ray.m_dirY, min.Y, max.Y, out long slabEnter, out long slabExit ) )
                return false;
            if ( enter < slabEnter ) { axis = 1; enter = slabEnter; }
            if ( exit > slabExit ) exit = slabExit;
            if ( CollisionRay.ClipRaySlab( p_ray.m_z0, p_ray.m_dirZ, min.Z, max.Z, out slabEnter, out slabExit ) )
                return false;
            if ( enter < slabEnter ) { enter = slabEnter; axis = 2; }
            if ( exit > slabExit ) exit = slabExit;
            if ( exit < enter )
                return false;

            if ( enter < 0 ) enter = 0;
            long rayLength = p_ray.GetRayLength();
            if ( exit > rayLength ) exit = rayLength;
            if ( exit < enter )
                return false;

            p_ray.SetRayLength( enter );
            // The normal opposes the ray's travel on the entry axis: a ray moving toward +X enters
            // through the min-X face and gets (-1, 0, 0).
            g_hitNormal = axis == 0 ? new FixVec( p_ray.m_dx > 0 ? -65536 : 65536, 0, 0 )
                    : axis == 1 ? new FixVec( 0, p_ray.m_dy > 0 ? -65536 : 65536, 0 )
                    : new FixVec( 0, 0, p_ray.m_dz > 0 ? -65536 : 65536 );
            return true;
        }

        /// <summary>
        /// Stops at the first face, in array order, that IntersectRayFace accepts; that call has
        /// already shortened p_ray and set g_hitNormal.
        /// </summary>
        private static bool TestRayFaces( Shape p_shape, ref CollisionRay p_ray ) {
            FixVec[] vertices = p_shape.FxWorldVertices;
            FixVec[] normals = p_shape.FxWorldNormals;
            ushort[][] faces = p_shape.Faces;
            for ( int i = 0; i < faces.Length; i++ )
                if ( IntersectRayFace( faces[ i ], normals[ i ], vertices, ref p_ray ) )
                    return true;
            return false;
        }

        /// <summary>
        /// Uses the first downward-facing face (normal Y below zero) whose XZ outline contains the
        /// point; the result is whether the point lies above that face's plane at its X and Z. If
        /// there is no such face, the result is false.
        /// </summary>
        private static bool TestPointAboveFaces( Shape p_shape, FixVec p_at ) {
            FixVec[] vertices = p_shape.FxWorldVertices;
            FixVec[] normals = p_shape.FxWorldNormals;
            ushort[][] faces = p_shape.Faces;
            for ( int i = 0; i < faces.Length; i++ ) {
                FixVec normal = normals[ i ];
                if ( normal.Y >= 0 || !IsPointInFace( faces[ i ], vertices, p_at.X, p_at.Z, 0, 2 ) )
                    continue;
                FixVec v = vertices[ faces[ i ][ 0 ] ];
                // Height of the plane at (x, z), from n . (p - v) = 0 solved for Y: y = v.Y - (nx
                // (x - v.X) + nz (z - v.Z)) / ny. A plane through (0, 2, 0) with normal (0, -1, 0)
                // gives 2 at any x and z.
                long d = v.Y - Fixed.Div16L( Fixed.Mul16L( p_at.Z - v.Z, normal.Z ) + Fixed.Mul16L( p_at.X - v.X, normal.X ), normal.Y );
                g_hitNormal = normal;
                return d < p_at.Y;
            }
            return false;
        }

        /// <summary>
        /// Mirrors TestPointAboveFaces for upward faces: the first upward face whose XZ outline
        /// contains the point decides whether the point is below its plane.
        /// </summary>
        private static bool TestPointUnderFloor( Shape p_shape, FixVec p_at ) {
            FixVec[] vertices = p_shape.FxWorldVertices;
            FixVec[] normals = p_shape.FxWorldNormals;
            ushort[][] faces = p_shape.Faces;
            for ( int i = 0; i < faces.Length; i++ )
                if ( normals[ i ].Y > 0 && IsPointInFace( faces[ i ], vertices, p_at.X, p_at.Z, 0, 2 ) )
                    return IsBelowFacePlane( faces[ i ], normals[ i ], vertices, p_at, out long d );
            return false;
        }

        private static bool TestPointTerrain( Shape p_shape, FixVec p_at ) {
            // Bit 0 of the quadtree classification is the answer; without a quadtree, every face
            // is scanned instead.
            if ( p_shape.Quadtree != null )
                return ( Quadtree.ClassifyQuadtreePoint( p_shape.Quadtree, p_shape, p_at ) & 1 ) != 0;
            return TestPointUnderFloor( p_shape, p_at );
        }

        /// <summary>
        /// Uses the same plane-height formula as TestPointAboveFaces; p_height and g_hitNormal are
        /// written whether or not the point is below.
        /// </summary>
        internal static bool IsBelowFacePlane( ushort[] p_face, FixVec p_normal, FixVec[] p_vertices, FixVec p_at, out long p_height ) {
            FixVec v = p_vertices[ p_face[ 0 ] ];
            p_height = v.Y - Fixed.Div16L( Fixed.Mul16L( p_at.X - v.X, p_normal.X ) + Fixed.Mul16L( p_at.Z - v.Z, p_normal.Z ), p_normal.Y );
            g_hitNormal = p_normal;
            return p_at.Y < p_height;
        }

        /// <summary>
        /// Only front faces count: the ray must head against the normal and start on the normal's
        /// side of the plane. The crossing distance t = -(signed start distance) / (direction .
        /// normal) must lie in (0, m_length], and the crossing point is then tested against the
        /// face outline. Example: start (0, 10, 0), direction (0, -1, 0), floor through the origin
        /// with normal (0, 1, 0): angle -1, start distance 10, t 10.
        /// </summary>
        internal static bool IntersectRayFace( ushort[] p_face, FixVec p_normal, FixVec[] p_vertices, ref CollisionRay p_ray ) {
            if ( p_face.Length < 1 )
                return false;
            long angle = FixVec.Dot( p_ray.Direction, p_normal );
            if ( angle >= 0 )
                return false;
            long dist = -FixVec.Dot( p_vertices[ p_face[ 0 ] ], p_normal );
            long dist1 = FixVec.Dot( p_ray.Start, p_normal ) + dist;
            if ( dist1 <= 0 )
                return false;
            long rayLengthProp = -Fixed.Div16L( dist1, angle );
            if ( rayLengthProp <= 0 || p_ray.m_length < rayLengthProp )
                return false;

            long x = Fixed.Mul16L( p_ray.m_dirX, rayLengthProp ) + p_ray.m_x0;
            long y = Fixed.Mul16L( p_ray.m_dirY, rayLengthProp ) + p_ray.m_y0;
            long z = Fixed.Mul16L( p_ray.m_dirZ, rayLengthProp ) + p_ray.m_z0;

            if ( !IsPointInFace( p_face, p_normal, p_vertices, x, y, z ) )
                return false;

            p_ray.SetRayEnd( x, y, z );
            g_hitNormal = p_normal;
            return true;
        }

        /// <summary>
        /// Projects onto the axis plane that drops the normal's largest component, so the outline
        /// does not collapse: Y dominant uses XZ, otherwise X larger than Z uses YZ, else XY. Ties
        /// fall through to the later cases.
        /// </summary>
        private static bool IsPointInFace( ushort[] p_face, FixVec p_normal, FixVec[] p_vertices, long p_x, long p_y, long p_z ) {
            if ( p_face.Length < 3 )
                return false;
            long ax = Math.Abs( p_normal.X ), ay = Math.Abs( p_normal.Y ), az = Math.Abs( p_normal.Z );
            if ( ay > ax && ay > az )
                return IsPointInFace( p_face, p_vertices, p_x, p_z, 0, 2 );
            if ( az < ax )
                return IsPointInFace( p_face, p_vertices, p_y, p_z, 1, 2 );
            return IsPointInFace( p_face, p_vertices, p_x, p_y, 0, 1 );
        }

        /// <summary>
        /// Point-in-polygon test for (p_a, p_b) in the plane of axes p_axisA and p_axisB. The first
        /// pass rejects quickly: bits 1 and 2 record vertices at-or-below and above p_a, and bits 4
        /// and 8 do the same for p_b. Unless all four bits are set, the point lies outside the
        /// vertices' bounding rectangle.
        /// </summary>
        public static bool IsPointInFace( ushort[] p_face, FixVec[] p_vertices, long p_a, long p_b, int p_axisA, int p_axisB ) {
            int vertexCount = p_face.Length;
            if ( vertexCount < 3 )
                return false;
            int quadrants = 0;
            for ( int i = vertexCount; i-- > 0; ) {
                FixVec v = p_vertices[ p_face[ i ] ];
                quadrants |= v[ p_axisA ] <= p_a ? 1 : 2;
                quadrants |= v[ p_axisB ] <= p_b ? 4 : 8;
                if ( quadrants == 15 )
                    break;
            }
            if ( quadrants != 15 )
                return false;

            // The second pass records where edges cross the line B = p_b, left of the point
            // (hitFlag) or right of it (missFlag). Two crossings settle the result: one on each
            // side means inside, and both on one side means outside, which holds for convex faces
            // whose outline meets the line at most twice.
            bool hitFlag = false, missFlag = false;
            // Starting from the first vertex pairs the last vertex with the first, so the closing
            // edge is checked first.
            FixVec last = p_vertices[ p_face[ 0 ] ];
            for ( int i = vertexCount; i-- > 0; ) {
                FixVec vertex = p_vertices[ p_face[ i ] ];
                long xThis = vertex[ p_axisA ], yThis = vertex[ p_axisB ];
                long xPrev = last[ p_axisA ], yPrev = last[ p_axisB ];
                last = vertex;
                if ( ( yThis >= p_b || yPrev >= p_b ) && ( yThis <= p_b || yPrev <= p_b ) ) {
                    // An edge lying along the line decides at once: the point is inside exactly
                    // when the edge spans p_a.
                    if ( yThis == p_b && yPrev == p_b ) {
                        if ( xThis < p_a && xPrev < p_a )
                            return false;
                        if ( xThis > p_a && xPrev > p_a )
                            return false;
                        return true;
                    }
                    // An edge whose current end sits on the line is skipped, so a vertex on the
                    // line is counted once, through the edge where it is the previous end. Inside
                    // this branch yPrev differs from yThis, so the divisor below is nonzero.
                    if ( yThis != p_b ) {
                        if ( xThis < p_a && xPrev < p_a ) {
                            if ( hitFlag ) return false;
                            if ( missFlag ) return true;
                            hitFlag = true;
                        } else if ( xThis > p_a && xPrev > p_a ) {
                            if ( missFlag ) return false;
                            if ( hitFlag ) return true;
                            missFlag = true;
                        } else {
                            // X of the edge at B = p_b, minus p_a. For an edge from (0, 0) to (4,
                            // 4) with p_b 2, the crossing is at x 2, so p_a 1 gives +1, a crossing
                            // to the right.
                            long sideProduct = xThis - p_a + Fixed.Div16L( Fixed.Mul16L( xPrev - xThis, p_b - yThis ), yPrev - yThis );
                            if ( sideProduct < 0 ) {
                                if ( hitFlag ) return false;
                                if ( missFlag ) return true;
                                hitFlag = true;
                            } else if ( sideProduct > 0 ) {
                                if ( missFlag ) return false;
                                if ( hitFlag ) return true;
                                missFlag = true;
                            } else {
                                // Zero means the point lies on the edge, which counts as inside.
                                return true;
                            }
                        }
                    }
                }
            }

            // Fewer than two crossings means outside.
            return false;
        }
    }
}
