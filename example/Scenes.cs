using System;
using System.Collections.Generic;
using UnityEngine;
using TelvoMex;

/// <summary>
/// The two scenes as the saved scenes lay them out: the loader, and "mainDesktop" with one Main
/// object holding every screen component. Fields the host does not set here are filled by the
/// engine's scene-reference rule (a child named after the field); each screen's objects are then
/// put under that screen's panel, so a hidden screen hides its labels.
/// </summary>
public static class Scenes
{
    public const string Loader = "loader";
    public const string Main = "mainDesktop";

    const int Columns = 12;
    const int TilesPerColumn = 8;
    static readonly string[] ColumnNames = { "A", "B", "C", "D", "E", "F", "G", "H", "I", "J", "K", "L" };

    public static void BuildLoader()
    {
        GameObject root = new GameObject("Loader");
        StarterScript starter = EngineHost.AddScripted<StarterScript>(root);
        // The black screen fades in once loading is done; its end hands over to the new scene.
        TweenAlpha fade = starter.blackScreen.GetComponent<TweenAlpha>();
        fade.from = 0f;
        fade.to = 1f;
        EventDelegate.Add(fade.onFinished, starter.FinishedTween);
        starter.blackScreen.SetActive(false);
    }

    public static void BuildMain(string mode, int smtpPort)
    {
        GameObject main = new GameObject("Main");

        EngineHost.AddScripted<MainDataStorage>(main);

        CoreDesktop core = EngineHost.AddScripted<CoreDesktop>(main);
        core.isBluetooth = mode == "bluetooth";
        core.isMobile = mode == "mobile";
        core.interface_camera.gameObject.tag = "MainCamera";
        // The searching animation: its end event allows connecting; "Restart" plays it again.
        core.animConnection.SetClip(3f, "AnimCompleted");
        EngineHost.AddScripted<AnimEventReceiver>(core.animConnection.gameObject);
        core.finger.SetActive(false);
        core.newTestScreen.SetActive(false);
        core.optionsScreen.SetActive(false);
        core.connectionScreen.SetActive(false);

        MainMenuDesktop menu = EngineHost.AddScripted<MainMenuDesktop>(main);
        Nest(menu.notFirstTab, menu.firstGrid.gameObject, menu.myScrollView.gameObject, menu.myScrollbar.gameObject);
        menu.firstGrid.sorting = UIGrid.Sorting.Alphabetic;
        menu.firstGrid.arrangement = UIGrid.Arrangement.Vertical;
        menu.firstElement = Prefab<TestPlaskDesktop>(menu.firstElement).gameObject;
        BatterySelector battery = EngineHost.AddScripted<BatterySelector>(menu.newBattery);
        battery.batteries = new GameObject[5];
        for (int i = 0; i < battery.batteries.Length; i++)
        {
            battery.batteries[i] = Child(menu.newBattery, "battery" + i);
            battery.batteries[i].AddComponent<UISprite>();
            battery.batteries[i].SetActive(false);
        }
        battery.percLabel.gameObject.SetActive(false);
        DifferentData info = EngineHost.AddScripted<DifferentData>(menu.infoPanel);
        GameObject infoText = Child(menu.infoPanel, "text");
        infoText.AddComponent<UILabel>();
        info.objectsArray = new[] { infoText };
        menu.infoPanel.SetActive(false);
        menu.notFirstTab.SetActive(false);

        ClusterDesktop cluster = Add<ClusterDesktop>(main, c => menu.firstTab);
        GameObject grid = Child(menu.firstTab, "Grid");
        grid.AddComponent<UIGrid>().cellWidth = 120f;
        cluster.clusters = new ClusterColumn[Columns];
        for (int i = 0; i < Columns; i++)
        {
            cluster.clusters[i] = Column(grid, ColumnNames[i], true);
        }

        SelectedDeviceDesktop device = Add<SelectedDeviceDesktop>(main, c => c.myPanel);
        // The single device view is one tab of the panel, the combined charts the other.
        foreach (Transform t in ChildList(device.myPanel))
        {
            if (t.gameObject != device.singleTab && t.gameObject != device.multiTab)
            {
                t.SetParent(device.singleTab.transform, false);
            }
        }
        device.maxProgressbar = 500f;
        EngineHost.AddScripted<ConfirmButtonScript>(device.btnWarning_areyousure);
        device.btnWarning_areyousure.GetComponent<ConfirmButtonScript>().finalButton.SetActive(false);
        TimeLabels(device.tcontrol);

        MultiChartsDesktop charts = Add<MultiChartsDesktop>(main, c => device.multiTab);
        charts.chartsElement = Prefab<ChartsManager>(charts.chartsElement).gameObject;
        TimeLabels(charts.tcontrol);

        Add<NewtestDesktop>(main, c => core.newTestScreen);

        OptionsDesktop options = Add<OptionsDesktop>(main, c => core.optionsScreen);
        GameObject[] tabs = { options.usersTab, options.manualDistributionTab, options.langSelectTab, options.setFolderTab, options.corporateSetupScreen };
        foreach (Transform t in ChildList(core.optionsScreen))
        {
            if (t.gameObject != options.mainTab && Array.IndexOf(tabs, t.gameObject) < 0)
            {
                t.SetParent(options.mainTab.transform, false);
            }
        }
        EngineHost.AddScripted<AlgSelectorControl>(options.algSwitcher);
        options.listOfObjectsToDebug = new[] { device.debugVersionDeviceFirmware.gameObject, menu.debugOutput.gameObject };
        foreach (GameObject go in options.listOfObjectsToDebug)
        {
            go.SetActive(false);
        }

        OptionsUsers users = Add<OptionsUsers>(main, c => options.usersTab);
        users.elem = Prefab<UserPlaskController>(users.elem.gameObject);

        OptionsManualDistrib distrib = Add<OptionsManualDistrib>(main, c => options.manualDistributionTab);
        distrib.topGrid.cellWidth = 120f;
        distrib.bottomGrid.cellWidth = 120f;
        distrib.clusters_assigned = new ClusterColumn[Columns];
        distrib.clusters_unassigned = new ClusterColumn[Columns];
        for (int i = 0; i < Columns; i++)
        {
            ClusterColumn top = Column(distrib.topGrid.gameObject, ColumnNames[i], false);
            EngineHost.AddScripted<CollidingElement>(top.drop_sensor);
            top.drop_sensor.SetActive(false);
            distrib.clusters_assigned[i] = top;

            ClusterColumn bottom = Column(distrib.bottomGrid.gameObject, "U" + (i + 1).ToString("00"), false);
            // The orphan columns are what the user drags onto a drop sensor.
            bottom.gameObject.tag = "drag";
            bottom.gameObject.SetActive(false);
            distrib.clusters_unassigned[i] = bottom;
        }

        DetailsDesktop details = Add<DetailsDesktop>(main, c => c.mainPanel);
        TimeLabels(details.tcontrol);
        details.mainPanel.SetActive(false);

        ExportPage export = Add<ExportPage>(main, c => c.root);
        export.uiCam.targetTexture = new RenderTexture(1240, 1754, 24);
        TimeLabels(export.tcontrol);

        MailSender mail = EngineHost.AddScripted<MailSender>(main);
        mail.smtpHost = "127.0.0.1";
        mail.smtpPort = smtpPort;

        EngineHost.AddScripted<CoordinatesLocator>(main);

        EngineHost.AddScripted<TelvoMexMobile>(main);

        TransacterBluetooth bluetooth = EngineHost.AddScripted<TransacterBluetooth>(main);
        // The search hint and scan button belong to the "not connected" state; the found device's
        // name and its connect button to the search screen.
        Nest(menu.newBtnDisconnected, menu.headerHintBottom.gameObject, menu.btnScan, menu.plsTurnOn);
        Nest(menu.btnScan, menu.scanningLabel.gameObject);
        Nest(bluetooth.zeroScreen, bluetooth.btnConnect, bluetooth.deviceNameLabel.gameObject, bluetooth.dots);
        Nest(bluetooth.btnConnect, menu.connecting.gameObject);
        bluetooth.btnConnect.SetActive(false);

        DeviceConnectionDesktop connection = Add<DeviceConnectionDesktop>(main, c => core.connectionScreen);
        Nest(connection.myPanel.gameObject, connection.screen_trying, connection.screen_connected, connection.screen_nodevice);

        Add<CorporateSetupScreen>(main, c => options.corporateSetupScreen);
        SetLanguageDesktop languages = Add<SetLanguageDesktop>(main, c => options.langSelectTab);
        languages.rowPrefab = Prefab<LangSelector>(languages.rowPrefab.gameObject);
        Add<SetFolderDesktop>(main, c => options.setFolderTab);

        WhatNextDesktop whatNext = Add<WhatNextDesktop>(main, c => c.panel);
        whatNext.pages = new GameObject[3];
        for (int i = 0; i < whatNext.pages.Length; i++)
        {
            whatNext.pages[i] = Child(whatNext.panel, "page" + (i + 1));
        }
        whatNext.panel.SetActive(false);

        // The menu and the grid come first; the screens over them after (so `B` finds the grid's column).
        foreach (GameObject screen in new[] { core.newTestScreen, core.optionsScreen, core.connectionScreen, details.mainPanel, export.root })
        {
            screen.transform.SetParent(null, false);
            screen.transform.SetParent(main.transform, false);
        }

        GameObject version = Child(main, "version");
        version.AddComponent<UILabel>();
        EngineHost.AddScripted<DisplayVersion>(version);

        GameObject gestures = new GameObject("Gestures");
        EngineHost.AddScripted<SwipeDetector>(gestures);
        EngineHost.AddScripted<GesturesController>(gestures);
    }

    /// <summary>
    /// A column of the main grid (tiles A1..A8) or of manual distribution (tiles 1..8), its tiles
    /// stacked top to bottom in the column's own grid.
    /// </summary>
    static ClusterColumn Column(GameObject parent, string name, bool mainGrid)
    {
        GameObject go = Child(parent, name);
        ClusterColumn col = EngineHost.AddScripted<ClusterColumn>(go);
        col.grid.arrangement = UIGrid.Arrangement.Vertical;
        col.grid.cellHeight = 60f;
        col.drop_sensor.AddComponent<TweenScale>();
        col.gadgets = new GadgetElement[TilesPerColumn];
        for (int j = 0; j < TilesPerColumn; j++)
        {
            GameObject tile = Child(col.grid.gameObject, (mainGrid ? name : "") + (j + 1));
            tile.AddComponent<UISprite>();
            tile.AddComponent<UIDragDropItem>();
            col.gadgets[j] = EngineHost.AddScripted<GadgetElement>(tile);
        }
        col.grid.Reposition();
        return col;
    }

    /// <summary>Five labels along the time axis of a chart.</summary>
    static void TimeLabels(TimeControl tc)
    {
        tc.labels = new UILabel[5];
        for (int i = 0; i < tc.labels.Length; i++)
        {
            tc.labels[i] = Child(tc.gameObject, "t" + i).AddComponent<UILabel>();
        }
    }

    /// <summary>Adds a screen component; the objects made for its fields go under its panel.</summary>
    static T Add<T>(GameObject main, Func<T, GameObject> panel) where T : Component
    {
        HashSet<Transform> before = new HashSet<Transform>(ChildList(main));
        T c = EngineHost.AddScripted<T>(main);
        Transform target = panel(c).transform;
        foreach (Transform t in ChildList(main))
        {
            if (!before.Contains(t) && t != target && !IsAncestor(t, target))
            {
                t.SetParent(target, false);
            }
        }
        return c;
    }

    static void Nest(GameObject panel, params GameObject[] objects)
    {
        foreach (GameObject go in objects)
        {
            go.transform.SetParent(panel.transform, false);
        }
    }

    /// <summary>
    /// A prefab the scripts clone, in place of the scene object the reference rule made for the
    /// field (that one is dropped): outside the scene, its clones are ordinary scene objects.
    /// </summary>
    static T Prefab<T>(GameObject placeholder) where T : Component
    {
        GameObject prefab = EngineHost.NewPrefab(placeholder.name);
        UnityEngine.Object.DestroyImmediate(placeholder);
        return EngineHost.AddScripted<T>(prefab);
    }

    static bool IsAncestor(Transform a, Transform b)
    {
        for (Transform t = b.parent; t != null; t = t.parent)
        {
            if (t == a) return true;
        }
        return false;
    }

    static List<Transform> ChildList(GameObject go)
    {
        List<Transform> list = new List<Transform>();
        for (int i = 0; i < go.transform.childCount; i++)
        {
            list.Add(go.transform.GetChild(i));
        }
        return list;
    }

    static GameObject Child(GameObject parent, string name)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        return go;
    }
}
