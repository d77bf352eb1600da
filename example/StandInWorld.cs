// The host's part, done as the game and BepInEx would: the stand-in world of a run (scene, Photon room,
// a Player and a Character per player, the item prefabs, the run's objects, the HUD's hand slots), then PeakModePlugin added to
// a GameObject as BepInEx's chain loader does. Frames are stepped by the caller (StandInHost.Step).
using System.IO;
using BepInEx;
using BepInEx.Logging;
using Peak;
using PeakMode.Runtime;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PeakMode.Example
{
    public static class StandInWorld
    {
        public const float FrameSeconds = 1f / 60f;

        /// <summary>Builds the world with the local player as actor 1 (the master unless another is named), then loads the plug-in.</summary>
        public static PeakModePlugin Start(int players, string configDir, string scene = "Level_0", int masterActor = 1)
        {
            StandInHost.Reset();
            GameStandIn.ResetStatics();
            PhotonNetwork.ResetNetwork();
            ManualLogSource.History.Clear();
            Paths.ConfigPath = configDir;

            SceneManager.LoadScene(scene);
            new GameObject("RunManager").AddComponent<RunManager>();
            new GameObject("MountainProgressHandler").AddComponent<MountainProgressHandler>();
            new GameObject("GameOverHandler").AddComponent<GameOverHandler>();
            new GameObject("GUIManager").AddComponent<GUIManager>();
            var cam = new GameObject("Main Camera");
            cam.AddComponent<Camera>();
            cam.AddComponent<MainCamera>();

            GameStandIn.CreateItem("Blowgun", 10).gameObject.AddComponent<Action_RaycastDart>();
            GameStandIn.CreateItem("Dagger", 11).gameObject.AddComponent<Action_SacrificeFriend>();
            GameStandIn.CreateItem("Energy Drink", 12);
            GameStandIn.CreateItem("RescueHook", 13, 2).gameObject.AddComponent<RescueHook>();
            GameStandIn.CreateItem("Bandage", 14);
            GameStandIn.CreateItem<Backpack>("Backpack", 15, 2);
            GameStandIn.CreateItem("Big Lollipop", 16);

            PhotonNetwork.SetupRoom(players, 1, masterActor);
            for (int i = 1; i <= players; i++)
                GameStandIn.SpawnPlayer(i, "Player" + i, new Vector3(i * 3f, 0f, 0f));

            // The game's HUD: a slot (InventoryItemUI and its RectTransform) for each of the local player's hand slots, in a row.
            var hud = GUIManager.instance;
            hud.items = new InventoryItemUI[Player.localPlayer.itemSlots.Length];
            for (int i = 0; i < hud.items.Length; i++)
            {
                var slot = new GameObject("InventoryItemUI" + i, typeof(RectTransform));
                slot.transform.position = new Vector3(860f + i * 100f, 80f, 0f);
                hud.items[i] = slot.AddComponent<InventoryItemUI>();
                hud.items[i].rectTransform = (RectTransform)slot.transform;
            }

            // BepInEx's chain loader: a manager object with the [BepInPlugin] class added to it.
            var manager = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(manager);
            return manager.AddComponent<PeakModePlugin>();
        }

        public static void RunSeconds(float seconds)
        {
            int frames = Mathf.CeilToInt(seconds / FrameSeconds);
            for (int i = 0; i < frames; i++) StandInHost.Step(FrameSeconds);
        }
    }
}
