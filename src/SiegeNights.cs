/*
 * Builds a small wooden test outpost in front of the player, and stores or restores a siege's
 * progress as a comma-separated text record. TestOutpost.Build checks every planned spot before it
 * places anything, so a failed check leaves the world unchanged. Each of its outcomes is returned
 * as a message for the player. SiegeState.Encode writes a version-2 record of 26 fields. Decode
 * reads that format and the older 24-field version-1 format, and returns null for anything
 * malformed or out of range.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Globalization;
using System.Collections.Generic;
using UnityEngine;

namespace SiegeNights
{
    /// <summary>
    /// Decode rejects None, so a restored state is always in Warning through Aftermath.
    /// </summary>
    internal enum Phase { None, Warning, Assault, Breather, Aftermath }
    internal enum Objectives { Preset, Defenders, Gates, Structures }
    internal enum Difficulty { Easy, Normal, Hard }

    internal static class TestOutpost
    {
        /// <summary>
        /// The first loop only validates the spots and caches prefabs and ground heights, and the
        /// second loop instantiates the pieces.
        /// </summary>
        internal static string Build(Player player)
        {
            var zone = ZoneSystem.instance;
            if (player.InInterior()) return "Use siege outpost outdoors on open, level ground.";
            // Zeroing y keeps the layout level when the player looks up or down.
            var forward = player.transform.forward; forward.y = 0f; forward.Normalize();
            // The outpost centre is 9 units ahead, and the radius-8 search below must find no
            // existing pieces around it.
            var center = player.transform.position + forward * 9f;
            var rotation = Quaternion.LookRotation(forward);
            var nearby = new List<Piece>(); Piece.GetAllPiecesInRadius(center, 8f, nearby);
            if (nearby.Count > 0) return "The outpost needs an open spot away from other pieces.";
            // X and Z are offsets from the centre in the player's facing frame, and Yaw turns each
            // piece further. With forward along +Z, the floor at (1,-1) lands one unit right of
            // and one unit behind the centre, and the gate at Z=-2 faces back toward the player.
            var pieces = new (string Name, float X, float Z, float Yaw)[]{
                ("wood_floor",-1f,-1f,0f),("wood_floor",1f,-1f,0f),("wood_floor",-1f,1f,0f),("wood_floor",1f,1f,0f),
                ("woodwall",-1f,2f,0f),("woodwall",1f,2f,0f),("woodwall",-2f,1f,90f),("woodwall",2f,1f,90f),("woodwall",-2f,-1f,90f),("woodwall",2f,-1f,90f),
                ("wood_gate",0f,-2f,0f),("piece_workbench",0.75f,1.1f,180f),("bed",-0.8f,0.75f,180f),("fire_pit",3.6f,0.1f,0f)};
            var prefabs=new GameObject[pieces.Length]; var grounds=new float[pieces.Length]; var minGround=float.MaxValue; var maxGround=float.MinValue;
            for(int i=0;i<pieces.Length;i++)
            {
                var piece=pieces[i]; var position=center+rotation*new Vector3(piece.X,0f,piece.Z);
                // If the prefab is not found under "fire_pit", the lookup is retried with the
                // capitalised name.
                var prefab=ZNetScene.instance.GetPrefab(piece.Name); if(prefab==null&&piece.Name=="fire_pit") prefab=ZNetScene.instance.GetPrefab("Fire_Pit");
                if(prefab==null||prefab.GetComponent<Piece>()==null) return "The test outpost could not find the buildable prefab '"+piece.Name+"'.";
                prefabs[i]=prefab;
                // A spot fails if it has no ground height, is within 0.5 of the water level, is
                // lava, is blocked, or has solid geometry in a 0.55-radius sphere 0.75 above the
                // ground.
                if(!zone.GetGroundHeight(position,out var ground)||ground<=zone.m_waterLevel+0.5f||ZoneSystem.IsLavaPreHeightmap(position,ground)||zone.IsBlocked(position)||Physics.CheckSphere(new Vector3(position.x,ground+0.75f,position.z),0.55f,LayerMask.GetMask("static_solid","piece","piece_nonsolid","vehicle"),QueryTriggerInteraction.Ignore)) return "Look toward an open patch of dry, level ground.";
                grounds[i]=ground; minGround=Mathf.Min(minGround,ground); maxGround=Mathf.Max(maxGround,ground);
            }
            // For example, ground between 30.1 and 30.6 gives a spread of 0.5, which is rejected.
            if(maxGround-minGround>0.45f) return "Look toward flatter ground for the test outpost.";
            long creator=player.GetPlayerID(); if(creator==0L)return"Wait for the player to finish loading.";
            var userId=Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID;
            for(int i=0;i<pieces.Length;i++)
            {
                var piece=pieces[i]; var position=center+rotation*new Vector3(piece.X,0f,piece.Z);
                // Every piece except the fire pit sits 0.05 above the highest sampled ground, so
                // the floor stays level and does not sink into rises. The fire pit sits on its own
                // ground height.
                position.y=piece.Name=="fire_pit"?grounds[i]:maxGround+0.05f;
                var obj=UnityEngine.Object.Instantiate(prefabs[i],position,rotation*Quaternion.Euler(0f,piece.Yaw,0f));
                // Not every prefab has a WearNTear component, so the null-conditional call skips
                // those pieces.
                obj.GetComponent<Piece>().SetCreator(creator,userId); obj.GetComponent<WearNTear>()?.OnPlaced();
            }
            return "Test outpost built ahead. Use siege check, then siege test easy.";
        }
    }

    internal sealed class SiegeState
    {
        internal long Id; internal Phase Phase; internal Vector3 Center; internal int Wave, Waves, Released, Fallen;
        /// <summary>
        /// These defaults also fill in the fields that version-1 records lack.
        /// </summary>
        internal int WaveSeconds = 165, RepairSeconds = 22;
        /// <summary>
        /// One bit per spawn slot of the current wave. Decode requires the count of set bits to
        /// equal Fallen, and no bit may lie beyond the wave size.
        /// </summary>
        internal int DefeatedSlots;
        internal Objectives Target; internal Difficulty Difficulty; internal bool Test, NightOnly;
        internal float Seconds, PlayerDamage, TotalDamage; internal int FinalCoins, RewardCoins, AliveLimit;
        internal float HealthMultiplier; internal double ClockAtWrite; internal bool Paused;

        /// <summary>
        /// The invariant culture keeps decimal commas out of the fields, and R keeps floats
        /// round-trippable. The field order must match the indexes in Decode.
        /// </summary>
        internal string Encode() => FormattableString.Invariant($"2,{Id},{(int)Phase},{Center.x:R},{Center.y:R},{Center.z:R},{Wave},{Waves},{Released},{Fallen},{(int)Target},{(int)Difficulty},{(Test?1:0)},{(NightOnly?1:0)},{Seconds:R},{PlayerDamage:R},{TotalDamage:R},{FinalCoins},{RewardCoins},{AliveLimit},{HealthMultiplier:R},{ClockAtWrite:R},{(Paused?1:0)},{DefeatedSlots},{WaveSeconds},{RepairSeconds}");

        internal static SiegeState Decode(string raw)
        {
            if (String.IsNullOrEmpty(raw) || raw.Length>512) return null;
            var parts = raw.Split(',');
            // A version-1 record is exactly 24 fields tagged "1". Any other record must be 26
            // fields tagged "2".
            bool old=parts.Length==24&&parts[0]=="1";
            if((!old)&&(parts.Length!=26||parts[0]!="2")) return null;
            // Boolean fields must be exactly "0" or "1". Fields 12, 13 and 22 exist in both
            // formats.
            foreach(int flag in new[]{12,13,22}) if(parts[flag]!="0"&&parts[flag]!="1") return null;
            var culture=CultureInfo.InvariantCulture;
            try {
                var s = new SiegeState { Id=long.Parse(parts[1],culture), Phase=(Phase)int.Parse(parts[2],culture),
                    Center=new Vector3(float.Parse(parts[3],culture),float.Parse(parts[4],culture),float.Parse(parts[5],culture)),
                    Wave=int.Parse(parts[6],culture), Waves=int.Parse(parts[7],culture), Released=int.Parse(parts[8],culture), Fallen=int.Parse(parts[9],culture),
                    Target=(Objectives)int.Parse(parts[10],culture), Difficulty=(Difficulty)int.Parse(parts[11],culture), Test=parts[12]=="1", NightOnly=parts[13]=="1",
                    Seconds=float.Parse(parts[14],culture), PlayerDamage=float.Parse(parts[15],culture), TotalDamage=float.Parse(parts[16],culture),
                    FinalCoins=int.Parse(parts[17],culture), RewardCoins=int.Parse(parts[18],culture), AliveLimit=int.Parse(parts[19],culture),
                    HealthMultiplier=float.Parse(parts[20],culture), ClockAtWrite=double.Parse(parts[21],culture), Paused=parts[22]=="1", DefeatedSlots=int.Parse(parts[23],culture),
                    WaveSeconds=old?165:int.Parse(parts[24],culture), RepairSeconds=old?22:int.Parse(parts[25],culture) };
                // Released may not exceed the wave size for the stored difficulty and wave, and
                // FinalCoins may be -1.
                if (s.Id <= 0 || s.Phase < Phase.Warning || s.Phase > Phase.Aftermath || s.Wave < 1 || s.Wave>s.Waves || s.Waves>5 || s.Difficulty<Difficulty.Easy || s.Difficulty>Difficulty.Hard ||
                    s.Target<Objectives.Preset || s.Target>Objectives.Structures || s.Released<0 || s.Released>SiegeRules.WaveSize(s.Difficulty,s.Wave) || s.Fallen<0 ||
                    s.Fallen>s.Released || s.PlayerDamage<0 || s.TotalDamage<s.PlayerDamage || s.Seconds<0 || s.WaveSeconds<60 || s.WaveSeconds>900 || s.RepairSeconds<10 || s.RepairSeconds>180 ||
                    s.AliveLimit<3 || s.AliveLimit>30 || !Finite(s.HealthMultiplier) || s.HealthMultiplier<.15f || s.HealthMultiplier>1f || s.RewardCoins<0 || s.RewardCoins>999 || s.FinalCoins<-1 || s.FinalCoins>999 || s.DefeatedSlots<0 ||
                    Double.IsNaN(s.ClockAtWrite) || Double.IsInfinity(s.ClockAtWrite) || !Finite(s.Seconds) || !Finite(s.PlayerDamage) || !Finite(s.TotalDamage) || !Finite(s.Center.x) || !Finite(s.Center.y) || !Finite(s.Center.z)) return null;
                // Each step clears the lowest set bit, so 0b1011 takes three steps and gives a
                // total of 3.
                int bits = s.DefeatedSlots,total=0; while(bits!=0){bits &= bits-1;total++;}
                // A wave size of 5 gives 0b11111, which is 31.
                int mask = (1 << SiegeRules.WaveSize(s.Difficulty,s.Wave)) - 1;
                if(total!=s.Fallen || (s.DefeatedSlots&~mask)!=0) return null;
                return s;
            } catch(FormatException) {
                return null;
            } catch(OverflowException) {
                return null;
            }
        }
        static bool Finite(float x)=>!Single.IsNaN(x)&&!Single.IsInfinity(x);
    }
}
