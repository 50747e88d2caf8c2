/*
 * Seats a character on a chair or lays it in a bed by pinning its transform to the furniture every
 * LateUpdate, and undoes all of it on Detach. Attaching turns off gravity and velocity, makes the
 * character's capsule ignore the furniture's colliders, hides hand items and sets an animator
 * bool; beds also set the in-bed flag on the ZDO. Detach reverses each step and moves the
 * character to the bed's spawn point or by the chair's detach offset. A static set lets other code
 * ask whether a character is attached without finding the component.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace VikingAI.NPC.Affordances;

public sealed class NpcAttachmentController : MonoBehaviour
{
    /// <summary>
    /// Shared by all instances: every attach adds to it, and Detach and OnDestroy remove from it.
    /// </summary>
    private static readonly HashSet<Character> _attachedCharacters = new HashSet<Character>();
    /// <summary>
    /// Delegate to the non-public ShowHandItems(bool, bool), used to undo HideHandItems on detach.
    /// </summary>
    private static readonly System.Action<Humanoid, bool, bool> _showHandItems =
        AccessTools.MethodDelegate<System.Action<Humanoid, bool, bool>>(
            AccessTools.Method(typeof(Humanoid), "ShowHandItems", new[] { typeof(bool), typeof(bool) }));

    public bool IsAttached => _attached;
    public Transform? CurrentAttachPoint => _attachPoint;
    public static bool IsCharacterAttached(Character character) => character != null && _attachedCharacters.Contains(character);

    /// <summary>
    /// Filled in Awake from sibling components. Any of them may be null, which is why later code
    /// checks each before use.
    /// </summary>
    private Character _character = null!;
    private Rigidbody _body = null!;
    private CapsuleCollider _collider = null!;
    private ZSyncAnimation _zanim = null!;
    private ZNetView _nview = null!;

    private Bed? _targetBed;
    private Transform? _attachPoint;
    private Collider[]? _ignoredColliders;
    private Vector3 _detachOffset;
    private string _attachAnimation = "";
    private bool _isBed;
    private bool _attached;

    private void Awake()
    {
        _character = GetComponent<Character>();
        _body = GetComponent<Rigidbody>();
        _collider = GetComponent<CapsuleCollider>();
        _zanim = GetComponent<ZSyncAnimation>();
        _nview = GetComponent<ZNetView>();
    }

    private void LateUpdate()
    {
        if (!_attached)
        {
            return;
        }

        // A destroyed bed or attach point ends the attachment instead of pinning the character to
        // a missing object.
        if (_isBed && _targetBed == null)
        {
            Detach();
            return;
        }

        if (!_isBed && _attachPoint == null)
        {
            Detach();
            return;
        }

        // Override position and rotation post-movement
        if (_isBed && _targetBed != null)
        {
            transform.position = _targetBed.transform.position + Vector3.up * 0.45f;
            transform.rotation = _targetBed.transform.rotation;
        }
        else if (_attachPoint != null)
        {
            transform.position = _attachPoint.position;
            transform.rotation = _attachPoint.rotation;
        }

        // Cleared every frame, not only at attach, so a velocity set between frames cannot carry
        // the body off the seat.
        if (_body != null)
        {
            _body.useGravity = false;
            _body.linearVelocity = Vector3.zero;
            _body.angularVelocity = Vector3.zero;
        }
    }

    public void AttachChair(Chair chair)
    {
        // Detaching first restores the previous furniture's colliders and animation before new
        // ones are applied. With a null chair, the character simply ends up detached.
        if (_attached)
        {
            Detach();
        }

        if (chair == null)
        {
            return;
        }

        // Falls back to the chair's own transform and to "attach_chair" when the chair defines
        // neither an attach point nor an animation.
        Transform p = chair.m_attachPoint != null ? chair.m_attachPoint : chair.transform;
        string anim = !string.IsNullOrEmpty(chair.m_attachAnimation) ? chair.m_attachAnimation : "attach_chair";

        _targetBed = null;
        _attachPoint = p;
        _attachAnimation = anim;
        _detachOffset = chair.m_detachOffset;
        _isBed = false;
        _attached = true;
        _attachedCharacters.Add(_character);

        transform.position = p.position;
        transform.rotation = p.rotation;

        if (_body != null)
        {
            _body.useGravity = false;
            _body.linearVelocity = Vector3.zero;
            _body.angularVelocity = Vector3.zero;
        }

        if (_collider != null)
        {
            // All colliders on the chair and its children are kept so Detach can re-enable exactly
            // the pairs disabled here. The character's own capsule is skipped.
            _ignoredColliders = chair.gameObject.GetComponentsInChildren<Collider>();
            for (int i = 0; i < _ignoredColliders.Length; i++)
            {
                Collider c = _ignoredColliders[i];
                if (c != null && c != _collider)
                {
                    Physics.IgnoreCollision(_collider, c, true);
                }
            }
        }

        if (_character is Humanoid humanoid)
        {
            humanoid.HideHandItems(false, true);
        }

        if (!string.IsNullOrEmpty(anim) && _zanim != null)
        {
            _zanim.SetBool(anim, true);
        }
    }

    public void AttachBed(Bed bed)
    {
        if (_attached)
        {
            Detach();
        }

        if (bed == null)
        {
            return;
        }

        // The body is placed 0.45 units above the bed's origin, and LateUpdate repeats the same
        // offset.
        Vector3 pos = bed.transform.position + Vector3.up * 0.45f;
        Quaternion rot = bed.transform.rotation;

        _targetBed = bed;
        _attachPoint = null;
        _attachAnimation = "attach_bed";
        _detachOffset = new Vector3(0f, 0.2f, 0f);
        _isBed = true;
        _attached = true;
        _attachedCharacters.Add(_character);

        transform.position = pos;
        transform.rotation = rot;

        if (_body != null)
        {
            _body.useGravity = false;
            _body.linearVelocity = Vector3.zero;
            _body.angularVelocity = Vector3.zero;
        }

        if (_collider != null)
        {
            _ignoredColliders = bed.gameObject.GetComponentsInChildren<Collider>();
            for (int i = 0; i < _ignoredColliders.Length; i++)
            {
                Collider c = _ignoredColliders[i];
                if (c != null && c != _collider)
                {
                    Physics.IgnoreCollision(_collider, c, true);
                }
            }
        }

        if (_character is Humanoid humanoid)
        {
            humanoid.HideHandItems(false, true);
        }

        if (_zanim != null)
        {
            _zanim.SetBool("attach_bed", true);
        }

        // The in-bed flag is written to the networked ZDO, and Detach clears it only for bed
        // attachments.
        if (_nview != null && _nview.IsValid())
        {
            _nview.GetZDO()?.Set(ZDOVars.s_inBed, true);
        }
    }

    public void Detach()
    {
        if (!_attached)
        {
            return;
        }

        // Restore colliders
        if (_ignoredColliders != null && _collider != null)
        {
            for (int i = 0; i < _ignoredColliders.Length; i++)
            {
                Collider c = _ignoredColliders[i];
                if (c != null && c != _collider)
                {
                    Physics.IgnoreCollision(_collider, c, false);
                }
            }
            _ignoredColliders = null;
        }

        // Clear animation booleans
        if (!string.IsNullOrEmpty(_attachAnimation) && _zanim != null)
        {
            _zanim.SetBool(_attachAnimation, false);
        }

        if (_isBed && _nview != null && _nview.IsValid())
        {
            _nview.GetZDO()?.Set(ZDOVars.s_inBed, false);
        }

        // Re-show hand items
        if (_character != null && !_character.IsDead())
        {
            if (_character is Humanoid humanoid)
            {
                _showHandItems?.Invoke(humanoid, false, true);
            }
        }

        if (_body != null)
        {
            _body.useGravity = true;
        }

        // Move to the bed's spawn point, or apply the chair's detach offset
        if (_targetBed != null && _targetBed.m_spawnPoint != null)
        {
            transform.position = _targetBed.m_spawnPoint.position;
            transform.rotation = _targetBed.m_spawnPoint.rotation;
        }
        else if (_attachPoint != null && _detachOffset != Vector3.zero)
        {
            // Chair exit: the offset is in the attach point's local space, so (0, 0, 1) lands one
            // unit along its local z axis, scaled by its transform, and rotation is kept. A zero
            // offset leaves the character where it sat.
            transform.position = _attachPoint.TransformPoint(_detachOffset);
        }

        // State is reset only after positioning, because the bed and the attach point are still
        // needed above.
        _attached = false;
        if (_character != null)
        {
            _attachedCharacters.Remove(_character);
        }
        _targetBed = null;
        _attachPoint = null;
        _attachAnimation = "";
        _isBed = false;
    }

    /// <summary>
    /// Adds the component on first use, so callers need no setup step. On an active object, Awake
    /// runs inside AddComponent and caches the sibling components.
    /// </summary>
    public static NpcAttachmentController GetOrCreate(Character character)
    {
        var ctrl = character.GetComponent<NpcAttachmentController>();
        if (ctrl == null)
        {
            ctrl = character.gameObject.AddComponent<NpcAttachmentController>();
        }
        return ctrl;
    }

    public static void AttachToBed(Character character, Bed bed)
    {
        if (character == null || bed == null) return;
        GetOrCreate(character).AttachBed(bed);
    }

    public static void AttachToChair(Character character, Chair chair)
    {
        if (character == null || chair == null) return;
        GetOrCreate(character).AttachChair(chair);
    }

    /// <summary>
    /// Does nothing for a character that never got the component.
    /// </summary>
    public static void Detach(Character character)
    {
        if (character == null) return;
        character.GetComponent<NpcAttachmentController>()?.Detach();
    }

    private void OnDestroy()
    {
        if (_character != null)
        {
            _attachedCharacters.Remove(_character);
        }
        // If the component is destroyed while attached, Detach still restores collisions, the bed
        // flag and gravity; otherwise it returns at once.
        Detach();
    }
}
