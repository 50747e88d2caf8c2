/*
 * Rebuilds every cell of a sector in two passes. The first pass casts one downward ray per cell
 * from above the generated terrain height. It splits the hits into a ground floor near the terrain
 * and the lowest surface overhead, and tags ground cells as water, steep, doorway, fire hazard or
 * breakable wall, using door, wall and fireplace lists gathered once per sector. Overhead surfaces
 * become an upper-layer cell with fixed values. The second pass turns the ground layer into a
 * distance field measuring how far each cell is from an obstacle or a tall step, and the static
 * buffers are shared by every build.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using VikingAI.Configuration;
using VikingAI.Core;

namespace VikingAI.Navigation
{
    /// <summary>
    /// Constructs sectors with a single pass of vertical physics raycasts per cell,
    /// then computes clearance with a chamfer distance field.
    /// </summary>
    public static class NavSectorBuilder
    {
        /// <summary>
        /// Holds at most 16 hits per column, and RaycastNonAlloc drops any further hits.
        /// </summary>
        private static readonly RaycastHit[] _rayHits = new RaycastHit[16];
        private static readonly List<Door> _nearbyDoors = new(16);
        private static readonly List<WearNTear> _nearbyPieces = new(64);
        private static readonly List<Fireplace> _nearbyFires = new(16);

        public static void BuildSector(NavSector sector)
        {
            // Marked clean and timestamped up front, and GetOrBuildSector uses both values to
            // decide the next rebuild.
            sector.LastBuildTime = Time.time;
            sector.IsDirty = false;

            // Uses the vanilla pathfinder's collision layers when available, otherwise a fixed set
            // of named layers.
            int layerMask = Pathfinding.instance != null ? Pathfinding.instance.m_layers.value : LayerMask.GetMask("terrain", "Default", "static_solid", "piece");
            // One water height applies to every cell in the water check below.
            float waterLevel = 30.0f;

            // Gather spatial caches for fast interior proximity flags
            // Offset scan center to the geometric center of sector cell array
            // (sector is 32m x 32m, so its center is origin + 16m), at the ground height there,
            // since the radius queries below measure 3D distance
            Vector3 sectorCenter = new Vector3(
                sector.OriginWorld.x + 16f, 0f, sector.OriginWorld.z + 16f);
            if (ZoneSystem.instance != null) ZoneSystem.instance.GetGroundHeight(sectorCenter, out sectorCenter.y);
            
            // A 26 m radius from the center covers the corners of the 32 m square, whose
            // half-diagonal is about 22.6 m, and leaves a few meters for doors and fires just
            // outside.
            _nearbyDoors.Clear();
            PieceRegistry.QueryDoorsInRadius(sectorCenter, 26f, _nearbyDoors);

            _nearbyPieces.Clear();
            PieceRegistry.QueryWearNTearInRadius(sectorCenter, 26f, _nearbyPieces);

            _nearbyFires.Clear();
            PieceRegistry.QuerySetInRadius((HashSet<Fireplace>)PieceRegistry.Fireplaces, sectorCenter, 26f, _nearbyFires);

            // ── Pass 1: Multi-Layer Vertical Column Physics Scan ──────────────────
            for (int lz = 0; lz < NavSector.Resolution; lz++)
            {
                float wz = sector.OriginWorld.z + (lz + 0.5f) * NavSector.CellSize;
                for (int lx = 0; lx < NavSector.Resolution; lx++)
                {
                    float wx = sector.OriginWorld.x + (lx + 0.5f) * NavSector.CellSize;
                    int idx = NavSector.GetIndex(lx, lz);
                    // Cleared for every cell, so a rebuild drops upper layers that no longer
                    // exist.
                    sector.HasLayer1[idx] = false;

                    // Get WorldGen terrain height
                    float terrainY = 0f;
                    if (ZoneSystem.instance != null)
                    {
                        // Sampled from 500 m up. Without a ZoneSystem the terrain height stays 0.
                        ZoneSystem.instance.GetGroundHeight(new Vector3(wx, 500f, wz), out terrainY);
                    }

                    // Scan all vertical collider slabs from top down
                    int hitCount = Physics.RaycastNonAlloc(new Vector3(wx, terrainY + 40f, wz), Vector3.down, _rayHits, 60f, layerMask);
                    
                    // The ray starts 40 m above the terrain and runs 60 m, so it sees only
                    // surfaces between 20 m below and 40 m above the terrain height. The floor
                    // starts at the terrain height, and a ceiling of MinValue means none was
                    // found.
                    float floor0 = terrainY;
                    float ceiling0 = float.MinValue;
                    Vector3 normal0 = Vector3.up;
                    Collider? col0 = null;

                    for (int i = 0; i < hitCount; i++)
                    {
                        RaycastHit hit = _rayHits[i];
                        // Surfaces tilted more than 60 degrees from up are ignored, and so is
                        // anything IsRoof matches, so roofs never become a floor or a ceiling.
                        if (hit.normal.y < 0.5f || IsRoof(hit.collider)) continue;

                        // Hits from 0.4 m below to 2.5 m above the terrain are floor candidates. A
                        // candidate replaces the current floor only if it is at least as high,
                        // within 0.1 m, so the topmost step or platform wins.
                        if (hit.point.y >= terrainY - 0.4f && hit.point.y <= terrainY + 2.5f)
                        {
                            // Ground or step platform
                            if (hit.point.y >= floor0 - 0.1f)
                            {
                                floor0 = hit.point.y;
                                normal0 = hit.normal;
                                col0 = hit.collider;
                            }
                        }
                    }

                    // Overhead hits are judged in a loop of their own, against the final floor,
                    // since the hits come in no set order.
                    for (int i = 0; i < hitCount; i++)
                    {
                        RaycastHit hit = _rayHits[i];
                        if (hit.normal.y < 0.5f || IsRoof(hit.collider)) continue;
                        if (hit.point.y >= terrainY - 0.4f && hit.point.y <= terrainY + 2.5f) continue;
                        if (hit.point.y > floor0 + 1.8f)
                        {
                            // Structure above ground (bridge roof / ramparts / floor)
                            if (ceiling0 == float.MinValue || hit.point.y < ceiling0)
                            {
                                // Outside the floor band, only hits more than 1.8 m above the
                                // final floor count as overhead, and the lowest of them is kept
                                // as the ceiling.
                                ceiling0 = hit.point.y; // Ceiling constraint
                            }
                        }
                    }

                    // Write Layer 0
                    NavSurfaceFlags flags = NavSurfaceFlags.Walkable;
                    // Floors more than 1.2 m below the water level count as water and are raised
                    // to 0.5 m below it. For example, terrain at 25 m becomes a water cell at 29.5
                    // m.
                    if (floor0 < waterLevel - 1.2f)
                    {
                        flags |= NavSurfaceFlags.Water;
                        floor0 = waterLevel - 0.5f;
                    }
                    // A normal whose Y is below 0.65 is steeper than about 49 degrees. If no floor
                    // hit was accepted, the normal stays straight up.
                    if (normal0.y < 0.65f) flags |= NavSurfaceFlags.SteepSlope;

                    ushort hp = 0;
                    Vector3 cellCenter = new Vector3(wx, floor0, wz);
                    int j;

                    // Doors check
                    for (j = 0; j < _nearbyDoors.Count; j++)
                    {
                        Door d = _nearbyDoors[j];
                        // 1.44 is 1.2 squared, so a door within 1.2 m of the cell center makes the
                        // cell a doorway and ends the search.
                        if (d != null && (d.transform.position - cellCenter).sqrMagnitude <= 1.44f)
                        {
                            flags |= NavSurfaceFlags.Walkable | NavSurfaceFlags.Doorway;
                            break;
                        }
                    }

                    // Fire hazard avoidance
                    int fireIdx;
                    for (fireIdx = 0; fireIdx < _nearbyFires.Count; fireIdx++)
                    {
                        Fireplace fp = _nearbyFires[fireIdx];
                        // Only burning fireplaces within about 1.26 m, the square root of 1.6,
                        // mark a hazard.
                        if (fp != null && fp.IsBurning() && (fp.transform.position - cellCenter).sqrMagnitude <= 1.6f)
                        {
                            flags |= NavSurfaceFlags.Hazard;
                            break;
                        }
                    }

                    // Doorways are never marked destructible. A floor counts as a breakable wall
                    // only if its collider has a WearNTear parent, is taller than 1.3 m and stands
                    // more than 1.1 m above the terrain.
                    if ((flags & NavSurfaceFlags.Doorway) == 0 && col0 != null)
                    {
                        WearNTear? wnt = col0.GetComponentInParent<WearNTear>();
                        if (wnt != null && col0.bounds.size.y > 1.3f && floor0 > terrainY + 1.1f)
                        {
                            flags |= NavSurfaceFlags.Structure | NavSurfaceFlags.Destructible;
                            // Hit points are the health percentage times m_health, clamped to
                            // 10..60000 so they fit a ushort. For example, 0.5 × 1000 gives 500.
                            hp = (ushort)Mathf.Clamp(wnt.GetHealthPercentage() * wnt.m_health, 10f, 60000f);
                        }
                    }

                    // With no overhead hit, ceiling0 is MinValue, so the open default of 20 m
                    // applies.
                    float clearance0 = (ceiling0 > floor0) ? (ceiling0 - floor0) : 20.0f;

                    sector.Layer0[idx] = new NavCell
                    {
                        FloorY = floor0,
                        CeilingClearance = clearance0,
                        TrueClearanceRadius = 4.0f, // recomputed in Pass 2
                        StructuralHp = hp,
                        Flags = flags
                    };

                    // Write Layer 1 (Bridge / Rampart surface)
                    if (ceiling0 > float.MinValue)
                    {
                        // Any overhead surface creates an upper layer at that height. Pass 2
                        // processes only Layer0, so the upper layer's 2 m radius is never refined.
                        sector.HasLayer1[idx] = true;
                        sector.Layer1[idx] = new NavCell
                        {
                            FloorY = ceiling0,
                            CeilingClearance = 20f, // Assumed open clearance above upper layer
                            TrueClearanceRadius = 2.0f,
                            StructuralHp = 0,
                            Flags = NavSurfaceFlags.Walkable | NavSurfaceFlags.Structure
                        };
                    }
                }
            }

            // ── Pass 2: 8-Way Chamfer Distance Field (True Clearance Radius) ───────
            ComputeChamferClearance(sector.Layer0);
        }

        /// <summary>
        /// Two-pass chamfer transform in which each open cell ends at the smallest neighbor radius
        /// plus the step cost, 1 straight and 1.414 diagonal, capped at 8. For example, a cell
        /// beside a wall gets 1 and the next cell gets 2. Cells on the sector's outer ring are
        /// never updated and keep their starting value, and cells in neighboring sectors are not
        /// consulted.
        /// </summary>
        private static void ComputeChamferClearance(NavCell[] cells)
        {
            const int res = NavSector.Resolution;
            const float step = NavSector.CellSize;
            const float diag = 1.414f;

            // Initialize cells
            for (int lz = 0; lz < res; lz++)
            {
                for (int lx = 0; lx < res; lx++)
                {
                    int idx = NavSector.GetIndex(lx, lz);
                    ref NavCell cell = ref cells[idx];
                    // Unwalkable cells, and breakable walls that are not doorways, are obstacles
                    // at radius 0. Every other cell starts at the 8 m cap.
                    if (!cell.IsWalkable || (cell.IsDestructible && !cell.IsDoorway))
                    {
                        cell.TrueClearanceRadius = 0f;
                    }
                    else
                    {
                        cell.TrueClearanceRadius = 8.0f; // Wide open meadowland
                    }
                }
            }

            // Forward pass
            for (int lz = 1; lz < res - 1; lz++)
            {
                for (int lx = 1; lx < res - 1; lx++)
                {
                    int idx = NavSector.GetIndex(lx, lz);
                    ref NavCell c = ref cells[idx];
                    // Obstacles are skipped so they stay at 0.
                    if (c.TrueClearanceRadius <= 0f) continue;

                    // The forward pass reads only cells it has already visited: left, below,
                    // below-left and below-right.
                    CheckNeighborStep(ref c, cells[NavSector.GetIndex(lx - 1, lz)], step);
                    CheckNeighborStep(ref c, cells[NavSector.GetIndex(lx, lz - 1)], step);
                    CheckNeighborStep(ref c, cells[NavSector.GetIndex(lx - 1, lz - 1)], diag);
                    CheckNeighborStep(ref c, cells[NavSector.GetIndex(lx + 1, lz - 1)], diag);
                }
            }

            // Backward pass
            for (int lz = res - 2; lz >= 1; lz--)
            {
                for (int lx = res - 2; lx >= 1; lx--)
                {
                    int idx = NavSector.GetIndex(lx, lz);
                    ref NavCell c = ref cells[idx];
                    if (c.TrueClearanceRadius <= 0f) continue;

                    // The backward pass mirrors the forward pass with right, above, above-right
                    // and above-left, spreading distances the other way.
                    CheckNeighborStep(ref c, cells[NavSector.GetIndex(lx + 1, lz)], step);
                    CheckNeighborStep(ref c, cells[NavSector.GetIndex(lx, lz + 1)], step);
                    CheckNeighborStep(ref c, cells[NavSector.GetIndex(lx + 1, lz + 1)], diag);
                    CheckNeighborStep(ref c, cells[NavSector.GetIndex(lx - 1, lz + 1)], diag);
                }
            }
        }

        private static void CheckNeighborStep(ref NavCell current, in NavCell neighbor, float dist)
        {
            // Step-height wall collision
            if (Mathf.Abs(current.FloorY - neighbor.FloorY) > 1.6f && !neighbor.IsDoorway)
            {
                // A floor height jump over 1.6 m acts as a wall between the two cells, unless the
                // neighbor is a doorway, and caps the radius at the step cost. For example, floors
                // at 30 m and 32 m cap the radius at 1.
                current.TrueClearanceRadius = Mathf.Min(current.TrueClearanceRadius, dist);
                return;
            }

            // Otherwise the distance propagates through the neighbor's radius.
            current.TrueClearanceRadius = Mathf.Min(current.TrueClearanceRadius, neighbor.TrueClearanceRadius + dist);
        }

        /// <summary>
        /// Matches "roof", "thatch" or "shingle" without regard to case, first in the collider's
        /// object name and then in the name of its nearest Piece parent. A null collider is not a
        /// roof.
        /// </summary>
        private static bool IsRoof(Collider? col)
        {
            if (col == null) return false;
            string name = col.gameObject.name;
            if (name.IndexOf("roof", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("thatch", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("shingle", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;

            Piece? p = col.GetComponentInParent<Piece>();
            if (p != null)
            {
                string pName = p.gameObject.name;
                if (pName.IndexOf("roof", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    pName.IndexOf("thatch", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    pName.IndexOf("shingle", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }
    }
}
