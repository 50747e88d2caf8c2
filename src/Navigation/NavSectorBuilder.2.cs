/*
 * Fills a sector's cells from the world. For each one-metre cell it samples terrain height, casts
 * one ray down, and picks a floor and an upward-facing surface overhead. It then flags water,
 * steep slopes, doorways, fire hazards and raised destructible building pieces. Overhead surfaces
 * become layer 1 cells. Finally, a two-pass chamfer distance transform over layer 0 replaces each
 * cell's clearance radius with its approximate distance to the nearest blocked cell or large
 * height step. The piece lists are static buffers refilled at the start of each build.
 */
using UnityEngine;
using System.Collections.Generic;
using VikingAI.Core;
using VikingAI.Configuration;

namespace VikingAI.Navigation
{
    public static class NavSectorBuilder
    {
        /// <summary>
        /// At most 16 hits per cell ray are recorded; RaycastNonAlloc leaves out any beyond that.
        /// </summary>
        private static readonly RaycastHit[] _rayHits = new RaycastHit[16];
        private static readonly List<Door> _nearbyDoors = new List<Door>(16);
        private static readonly List<WearNTear> _nearbyPieces = new List<WearNTear>(64);
        private static readonly List<Fireplace> _nearbyFires = new List<Fireplace>(16);

        public static void BuildSector(NavSector sector)
        {
            // Marking the sector built and clean first means GetOrBuildSector will not rebuild it
            // again until it is invalidated or 12 seconds pass.
            sector.LastBuildTime = Time.time;
            sector.IsDirty = false;

            int layerMask = Pathfinding.instance != null
                ? Pathfinding.instance.m_layers.value
                : LayerMask.GetMask("terrain", "Default", "static_solid", "piece");
            // Fixed water height used by the water test below.
            float waterLevel = 30f;

            // Query local world pieces (WearNTear, Doors, Fires) around the sector center
            Vector3 sectorCenter = new Vector3(
                sector.OriginWorld.x + (NavSector.Resolution * 0.5f),
                0f,
                sector.OriginWorld.z + (NavSector.Resolution * 0.5f)
            );
            // 26 m covers the sector corners (16 times root 2, about 22.6 m) plus the door and
            // fire test distances.
            _nearbyDoors.Clear();
            PieceRegistry.QueryDoorsInRadius(sectorCenter, 26f, _nearbyDoors);

            _nearbyPieces.Clear();
            PieceRegistry.QueryWearNTearInRadius(sectorCenter, 26f, _nearbyPieces);

            _nearbyFires.Clear();
            PieceRegistry.QuerySetInRadius(PieceRegistry.Fireplaces, sectorCenter, 26f, _nearbyFires);

            for (int z = 0; z < NavSector.Resolution; z++)
            {
                float worldZ = sector.OriginWorld.z + (z + 0.5f) * NavSector.CellSize;
                for (int x = 0; x < NavSector.Resolution; x++)
                {
                    float worldX = sector.OriginWorld.x + (x + 0.5f) * NavSector.CellSize;
                    int idx = NavSector.GetIndex(x, z);
                    sector.HasLayer1[idx] = false;

                    // 1. Sample ground height via ZoneSystem
                    float baseGroundY = 0f;
                    if (ZoneSystem.instance != null)
                    {
                        // Probed from 500 m up. Without a ZoneSystem, the ground is taken as 0.
                        ZoneSystem.instance.GetGroundHeight(new Vector3(worldX, 500f, worldZ), out baseGroundY);
                    }

                    // The ray starts 40 m above the terrain and runs 60 m, ending 20 m below it,
                    // so it can hit surfaces under the terrain as well as roofs up to 40 m high.
                    Vector3 castOrigin = new Vector3(worldX, baseGroundY + 40f, worldZ);
                    int hitCount = Physics.RaycastNonAlloc(castOrigin, Vector3.down, _rayHits, 60f, layerMask);

                    // The terrain height stands as the floor until a ray hit replaces it.
                    // bestCeilingY stays at MinValue when nothing overhead qualifies.
                    float bestFloorY = baseGroundY;
                    float bestCeilingY = float.MinValue;
                    Vector3 surfaceNormal = Vector3.up;
                    Collider hitCollider = null;

                    // 2. Parse raycast hierarchy
                    for (int i = 0; i < hitCount; i++)
                    {
                        var hit = _rayHits[i];

                        // Hits no higher than 2.5 m above the terrain count as floor candidates.
                        // Among these, a lower hit still replaces the current one if it is within
                        // 0.2 m of it.
                        if (hit.point.y <= baseGroundY + 2.5f)
                        {
                            if (hit.point.y >= bestFloorY - 0.2f)
                            {
                                bestFloorY = hit.point.y;
                                surfaceNormal = hit.normal;
                                hitCollider = hit.collider;
                            }
                        }
                    }

                    // Overhead hits are judged in a loop of their own, against the final floor,
                    // since the hits come in no set order.
                    for (int i = 0; i < hitCount; i++)
                    {
                        var hit = _rayHits[i];
                        if (hit.point.y <= baseGroundY + 2.5f) continue;
                        // An overhead hit counts only if it is more than 1.8 m above the chosen
                        // floor and faces upward (normal y above 0.5), which selects the tops of
                        // roofs and platforms; the highest such hit wins.
                        if (hit.point.y > bestFloorY + 1.8f && hit.normal.y > 0.5f)
                        {
                            if (hit.point.y > bestCeilingY)
                            {
                                bestCeilingY = hit.point.y;
                            }
                        }
                    }

                    // 3. Flags
                    NavSurfaceFlags flags = NavSurfaceFlags.Walkable;

                    // Floors below 28.8 m are flagged as water and raised to 29.5 m, half a metre
                    // under the fixed water level.
                    if (bestFloorY < waterLevel - 1.2f)
                    {
                        flags |= NavSurfaceFlags.Water;
                        bestFloorY = waterLevel - 0.5f;
                    }

                    // A normal y under 0.65 means a slope steeper than about 49 degrees.
                    if (surfaceNormal.y < 0.65f)
                    {
                        flags |= NavSurfaceFlags.SteepSlope;
                    }

                    // Doorway & structural mapping
                    ushort structuralHp = 0;
                    Vector3 cellCenter = new Vector3(worldX, bestFloorY, worldZ);

                    // Check door proximity (within 1.2m)
                    for (int d = 0; d < _nearbyDoors.Count; d++)
                    {
                        var door = _nearbyDoors[d];
                        if (door != null)
                        {
                            // Measured in 3D from the cell centre at floor height, so a door well
                            // above or below the floor does not mark the cell.
                            float distSq = (door.transform.position - cellCenter).sqrMagnitude;
                            if (distSq <= 1.44f)
                            {
                                flags |= NavSurfaceFlags.Walkable | NavSurfaceFlags.Doorway;
                                break;
                            }
                        }
                    }

                    // Flag cells next to burning fires as hazards
                    for (int f = 0; f < _nearbyFires.Count; f++)
                    {
                        var fire = _nearbyFires[f];
                        if (fire != null && fire.IsBurning())
                        {
                            float distSq = (fire.transform.position - cellCenter).sqrMagnitude;
                            // 1.6 is a squared distance, about 1.26 m.
                            if (distSq <= 1.6f)
                            {
                                flags |= NavSurfaceFlags.Hazard;
                                break;
                            }
                        }
                    }

                    // Check hit collider hierarchy
                    if ((flags & NavSurfaceFlags.Doorway) == 0 && hitCollider != null)
                    {
                        // Doorway cells are never marked destructible. A building piece counts as
                        // a breakable structure only if its collider is over 1.3 m tall and the
                        // floor sits more than 1.1 m above the terrain. Its hit points are clamped
                        // to 10 to 60000 so they fit the ushort field.
                        var wnt = hitCollider.GetComponentInParent<WearNTear>();
                        if (wnt != null)
                        {
                            var b = hitCollider.bounds;
                            if (b.size.y > 1.3f && bestFloorY > baseGroundY + 1.1f)
                            {
                                flags |= NavSurfaceFlags.Structure | NavSurfaceFlags.Destructible;
                                structuralHp = (ushort)Mathf.Clamp(wnt.GetHealthPercentage() * wnt.m_health, 10f, 60000f);
                            }
                        }
                    }

                    // 4. Initialize Layer 0 cell
                    float ceilingHeight = bestCeilingY > bestFloorY ? (bestCeilingY - bestFloorY) : 20f;
                    // With nothing overhead, ceiling clearance is taken as 20 m. The clearance
                    // radius set here is overwritten by ComputeChamferClearance at the end of the
                    // build.
                    sector.Layer0[idx] = new NavCell
                    {
                        FloorY = bestFloorY,
                        CeilingClearance = ceilingHeight,
                        TrueClearanceRadius = 4f,
                        StructuralHp = structuralHp,
                        Flags = flags
                    };

                    // 5. Initialize Layer 1 (Rooftops / Platforms)
                    if (bestCeilingY > float.MinValue)
                    {
                        // Layer 1 keeps its fixed clearance radius of 2, since the distance
                        // transform runs on layer 0 only.
                        sector.HasLayer1[idx] = true;
                        sector.Layer1[idx] = new NavCell
                        {
                            FloorY = bestCeilingY,
                            CeilingClearance = 20f,
                            TrueClearanceRadius = 2f,
                            StructuralHp = 0,
                            Flags = NavSurfaceFlags.Walkable | NavSurfaceFlags.Structure
                        };
                    }
                }
            }

            // 6. Compute Chamfer clearance distance fields
            ComputeChamferClearance(sector.Layer0);
        }

        /// <summary>
        /// Blocked cells (not walkable, or destructible but not a doorway) start at 0, and all
        /// others start at a cap of 8. The forward pass pulls values from the left and upper
        /// neighbours, the backward pass from the right and lower ones, at cost 1 straight and
        /// 1.414 diagonal. A cell beside a blocked cell ends at 1, the next one out at 2, and a
        /// diagonal neighbour at 1.414.
        /// </summary>
        private static void ComputeChamferClearance(NavCell[] cells)
        {
            // Initialize
            for (int z = 0; z < NavSector.Resolution; z++)
            {
                for (int x = 0; x < NavSector.Resolution; x++)
                {
                    int idx = NavSector.GetIndex(x, z);
                    ref var cell = ref cells[idx];
                    if (!cell.IsWalkable || (cell.IsDestructible && !cell.IsDoorway))
                    {
                        cell.TrueClearanceRadius = 0f;
                    }
                    else
                    {
                        cell.TrueClearanceRadius = 8f; // Max estimate
                    }
                }
            }

            // Forward pass (Top-Left to Bottom-Right)
            for (int z = 1; z < NavSector.Resolution - 1; z++)
            {
                // Both passes skip the outer rows and columns, whose neighbours would lie outside
                // the array; those edge cells keep their initial 0 or 8.
                for (int x = 1; x < NavSector.Resolution - 1; x++)
                {
                    int idx = NavSector.GetIndex(x, z);
                    ref var cell = ref cells[idx];
                    if (cell.TrueClearanceRadius <= 0f) continue;

                    CheckNeighborStep(ref cell, cells[NavSector.GetIndex(x - 1, z)], 1.0f);
                    CheckNeighborStep(ref cell, cells[NavSector.GetIndex(x, z - 1)], 1.0f);
                    CheckNeighborStep(ref cell, cells[NavSector.GetIndex(x - 1, z - 1)], 1.414f);
                    CheckNeighborStep(ref cell, cells[NavSector.GetIndex(x + 1, z - 1)], 1.414f);
                }
            }

            // Backward pass (Bottom-Right to Top-Left)
            for (int z = NavSector.Resolution - 2; z >= 1; z--)
            {
                for (int x = NavSector.Resolution - 2; x >= 1; x--)
                {
                    int idx = NavSector.GetIndex(x, z);
                    ref var cell = ref cells[idx];
                    if (cell.TrueClearanceRadius <= 0f) continue;

                    CheckNeighborStep(ref cell, cells[NavSector.GetIndex(x + 1, z)], 1.0f);
                    CheckNeighborStep(ref cell, cells[NavSector.GetIndex(x, z + 1)], 1.0f);
                    CheckNeighborStep(ref cell, cells[NavSector.GetIndex(x + 1, z + 1)], 1.414f);
                    CheckNeighborStep(ref cell, cells[NavSector.GetIndex(x - 1, z + 1)], 1.414f);
                }
            }
        }

        /// <summary>
        /// A floor gap over 1.6 m to a non-doorway neighbour acts like a wall one step away;
        /// otherwise the neighbour's clearance plus the step is used. A cell beside a 2 m ledge
        /// therefore gets at most 1, even when both sides are walkable.
        /// </summary>
        private static void CheckNeighborStep(ref NavCell current, in NavCell neighbor, float dist)
        {
            if (Mathf.Abs(current.FloorY - neighbor.FloorY) > 1.6f && !neighbor.IsDoorway)
            {
                current.TrueClearanceRadius = Mathf.Min(current.TrueClearanceRadius, dist);
            }
            else
            {
                current.TrueClearanceRadius = Mathf.Min(current.TrueClearanceRadius, neighbor.TrueClearanceRadius + dist);
            }
        }
    }
}
