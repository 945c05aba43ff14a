// Stand-in for the game's weapon objects: BulletWeapon, GearPartHolder, the gear spawner and the icon renderer.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameData;
using Player;
using UnityEngine;

namespace Gear
{
    public class BulletWeapon : ItemEquippable
    {
        public bool m_hasGottenClip;

        // A barrel bone, on weapons that open their barrel to reload.
        public Transform BarrelBone { get; set; }

        public bool CartridgesVisible { get; private set; }

        public void UpdateMagazineCartridgesVisible(bool visible)
        {
            CartridgesVisible = visible && GetCurrentClip() > 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnGearSpawnComplete()
        {
            UpdateMagazineCartridgesVisible(true);
        }

        // The first wield takes a magazine.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnWield()
        {
            if (!m_hasGottenClip)
            {
                SetCurrentClip(GetMaxClip());
                m_hasGottenClip = true;
            }
        }

        // During a reload the barrel bone swings open 40 degrees, 10 a frame, and closes after.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            if (BarrelBone == null)
            {
                return;
            }
            float angle = Quaternion.Angle(Quaternion.identity, BarrelBone.localRotation);
            float next = IsReloading ? Mathf.Min(angle + 10f, 40f) : Mathf.Max(angle - 10f, 0f);
            BarrelBone.localRotation = Quaternion.Euler(next, 0f, 0f);
        }
    }

    public class GearPartHolder : MonoBehaviour
    {
        public Transform m_aSightLook;
        public Transform m_aMuzzle;

        public GameObject SightPart { get; set; }

        public GearSightPartDataBlock SightData { get; set; }

        public GearIDRange GearIDRange { get; set; }

        public bool PartsSpawned { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnAllPartsSpawned()
        {
            PartsSpawned = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDestroy()
        {
            PartsSpawned = false;
        }
    }

    // Builds a weapon model from a range: a root with the holder, a receiver with the muzzle, the sight part and
    // its iron mate, and a barrel bone on weapons whose category has one.
    public static class GearSpawner
    {
        public static GameObject SpawnModel(GearIDRange range, Transform parent)
        {
            GearCategoryDataBlock category = GearCategoryDataBlock.GetBlock(range.GetCompID(eGearComponent.CategoryDataBlockID));
            var root = new GameObject(range.PublicGearName ?? "Gear", typeof(Transform), typeof(GearPartHolder));
            root.transform.SetParent(parent, false);
            GearPartHolder holder = root.GetComponent<GearPartHolder>();
            holder.GearIDRange = range;

            var receiver = new GameObject("Receiver").transform;
            receiver.SetParent(root.transform, false);
            var muzzle = new GameObject("Muzzle").transform;
            muzzle.SetParent(receiver, false);
            muzzle.localPosition = new Vector3(0f, 0.02f, 0.45f);
            holder.m_aMuzzle = muzzle;

            Transform sightParent = root.transform;
            if (category != null && category.BarrelBone)
            {
                var barrel = new GameObject("Barrel").transform;
                barrel.SetParent(root.transform, false);
                barrel.localPosition = new Vector3(0f, 0.03f, 0.05f);
                var barrelMuzzle = new GameObject("Barrel_Muzzle").transform;
                barrelMuzzle.SetParent(barrel, false);
                barrelMuzzle.localPosition = new Vector3(0f, 0f, 0.2f);
            }

            GearSightPartDataBlock sight = GearSightPartDataBlock.GetBlock(range.GetCompID(eGearComponent.SightDataBlockID));
            holder.SightData = sight;
            if (sight != null)
            {
                holder.SightPart = SpawnPart(sight.name, sightParent, new Vector3(0f, 0.06f, 0.1f));
                var look = new GameObject("Sight_Look").transform;
                look.SetParent(holder.SightPart.transform, false);
                look.localPosition = new Vector3(0f, 0.02f, 0f);
                holder.m_aSightLook = look;
                string mate = IronMate(sight.name);
                if (mate != null)
                {
                    SpawnPart(mate, sightParent, new Vector3(0f, 0.06f, mate.EndsWith("_F") ? 0.35f : 0.05f));
                }
            }
            return root;
        }

        public static BulletWeapon SpawnWeapon(GearIDRange range, Transform parent)
        {
            GameObject model = SpawnModel(range, parent);
            BulletWeapon weapon = model.AddComponent<BulletWeapon>();
            GearCategoryDataBlock category = GearCategoryDataBlock.GetBlock(range.GetCompID(eGearComponent.CategoryDataBlockID));
            weapon.GearIDRange = range;
            weapon.GearPartHolder = model.GetComponent<GearPartHolder>();
            weapon.SightLookAlign = weapon.GearPartHolder.m_aSightLook;
            weapon.BarrelBone = model.transform.Find("Barrel");
            weapon.ItemDataBlock = category != null ? ItemDataBlock.GetBlock(category.BaseItem) : null;
            weapon.SetupMagazine(category != null ? category.ClipSize : 0);
            return weapon;
        }

        private static GameObject SpawnPart(string partName, Transform parent, Vector3 position)
        {
            var part = new GameObject(partName, typeof(Transform), typeof(Renderer));
            part.transform.SetParent(parent, false);
            part.transform.localPosition = position;
            return part;
        }

        // The other half of a front and rear iron pair, when the sight is one.
        private static string IronMate(string sightName)
        {
            if (sightName == null || !sightName.StartsWith("IronSights_"))
            {
                return null;
            }
            if (sightName.EndsWith("_F"))
            {
                return sightName.Substring(0, sightName.Length - 1) + "B";
            }
            return sightName.EndsWith("_B") ? sightName.Substring(0, sightName.Length - 1) + "F" : null;
        }
    }

    public class GearIconJob
    {
        public GearIDRange Range;
        public GameObject loadedGearGO;
        public int FramesLeft;
    }

    public static class GearManager
    {
        public static void PostIconJobs(GearIDRange range)
        {
            GearIconRendering.Current.Queue.Enqueue(range);
        }
    }

    // Renders one job at a time: the model is loaded, held for a few frames, then its sprite is kept by checksum.
    public class GearIconRendering
    {
        private const int RenderFrames = 4;
        private static readonly Dictionary<uint, Sprite> Sprites = new Dictionary<uint, Sprite>();

        public static GearIconRendering Current { get; set; }

        public GearIconJob m_currentJob;

        internal Queue<GearIDRange> Queue { get; } = new Queue<GearIDRange>();

        public static bool TryGetGearIconSprite(uint checksum, out Sprite sprite)
        {
            return Sprites.TryGetValue(checksum, out sprite);
        }

        // The frame loop calls this once a frame.
        public void Tick()
        {
            if (m_currentJob == null)
            {
                if (Queue.Count == 0)
                {
                    return;
                }
                GearIDRange range = Queue.Dequeue();
                m_currentJob = new GearIconJob { Range = range, loadedGearGO = GearSpawner.SpawnModel(range, null), FramesLeft = RenderFrames };
                return;
            }
            if (--m_currentJob.FramesLeft > 0)
            {
                return;
            }
            uint checksum = m_currentJob.Range.GetChecksum();
            Sprites[checksum] = new Sprite { name = "Icon " + checksum + " sight " + m_currentJob.Range.GetCompID(eGearComponent.SightDataBlockID) };
            UnityEngine.Object.Destroy(m_currentJob.loadedGearGO);
            m_currentJob = null;
        }
    }
}
