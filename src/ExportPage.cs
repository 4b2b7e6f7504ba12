/*
 * Renders the UI camera into its target texture, saves the result as a PNG in the temporary cache
 * folder and returns the file path. It also fills a report layout with the current user's details.
 * PrepareImage and PrepareImageTwo both capture through RTImage and differ in the file prefix.
 * Only PrepareImage catches failures, returning an empty string. SetScreen chooses which of two
 * screens is visible and copies fields from MainDataStorage.self.progress.currentUser, leaving
 * them untouched when no user is set.
 */
using System;
using System.IO;
using UnityEngine;

public class ExportPage : MonoBehaviour
{
	public GameObject root;
	public Camera uiCam;
	public GraphDataLowLevel graph_red, graph_blue, graph_green, graph_yellow;
	public GraphDataLowLevel graph_theshhold;
	public UILabel channel_red, channel_blue, channel_green, channel_yellow;
	public UILabel channelResult_red, channelResult_blue, channelResult_green, channelResult_yellow;
	public UILabel finalResult, cartridgeName;
	public UILabel timeLabel;
	public TimeControl tcontrol;

    public GameObject noPointsLabel;

    public UILabel maxLabel;

    [Header("Corporate stuff")]
    public UILabel corp_curtime;

    public UILabel corp_name;
    public UILabel corp_sex;
    public UILabel corp_passport;
    public UILabel corp_date_birth;
    public UILabel corp_result;
    public UILabel corp_time_swab;
    public UILabel corp_address;
    public UILabel corp_clinic;
    public UILabel corp_doctor_name;

    public GameObject screen1;
    public GameObject screen2;

    public string PrepareImage()
    {
        string path = "";
        try
        {
            Texture2D image = RTImage(uiCam);
            byte[] bytes = image.EncodeToPNG();
            // Only the encoded bytes are needed, so the texture that RTImage allocated is
            // destroyed here.
            Destroy(image);
            // The name is built from the current Unix time, so two captures within the same second
            // share a file name and the later one overwrites the earlier.
            string filename = "graphs_" + CoreDesktop.self.GetCurrentUnixTime().ToString() + ".png";
            string filePath = Path.Combine(Application.temporaryCachePath, filename);
            File.WriteAllBytes(filePath, bytes);

            path = filePath;
        }
        catch {
            // On any failure path stays empty, so callers must treat "" as no file.
            Debug.Log("Cant create PrepareImage");
        }
        return path;
    }

    /// <summary>
    /// Requires camera.targetTexture to be set; the caller owns the returned texture and must
    /// destroy it.
    /// </summary>
    private Texture2D RTImage(Camera camera)
    {
        var aspect = (float)Screen.width / (float)Screen.height;
        Debug.Log(aspect);
        // On a portrait screen the orthographic size shrinks to the aspect ratio, e.g. 1080x1920
        // gives 0.5625; landscape or square screens use 1.
        if (aspect < 1)
        {
            camera.orthographicSize = aspect;
        }
        else {
            camera.orthographicSize = 1;
        }
        // The active RenderTexture is swapped so ReadPixels reads the camera's target, then
        // restored so other rendering is unaffected.
        var currentRT = RenderTexture.active;
        RenderTexture.active = camera.targetTexture;

        camera.Render();

        var image = new Texture2D(camera.targetTexture.width, camera.targetTexture.height);
        image.ReadPixels(new Rect(0, 0, camera.targetTexture.width, camera.targetTexture.height), 0, 0);
        image.Apply();

        RenderTexture.active = currentRT;
        return image;
    }

    /// <summary>
    /// Performs the same capture as PrepareImage with a "blank_" prefix but has no try/catch, so
    /// exceptions reach the caller.
    /// </summary>
    internal string PrepareImageTwo()
    {
        Texture2D image = RTImage(uiCam);
        byte[] bytes = image.EncodeToPNG();
        Destroy(image);
        string filename = "blank_" + CoreDesktop.self.GetCurrentUnixTime().ToString() + ".png";
        string filePath = Path.Combine(Application.temporaryCachePath, filename);
        File.WriteAllBytes(filePath, bytes);
        return filePath;
    }

    internal void SetScreen(bool isFirst) {
        // screen1 is shown when isFirst is true and screen2 otherwise.
        screen1.SetActive(isFirst);
        screen2.SetActive(!isFirst);

        if (MainDataStorage.self.progress.currentUser != null) {
            corp_curtime.text = "";
            // The current Unix time is converted to a DateTime through
            // DetailsDesktop.UnixTimeStampToDateTime.
            DateTime someDate = DetailsDesktop.UnixTimeStampToDateTime(CoreDesktop.self.GetCurrentUnixTime());
            string day = someDate.Day.ToString();
            // Single-digit values are padded to two characters, e.g. 7 becomes "07".
            if (day.Length == 1)
            {
                day = "0" + day;
            }
            string month = someDate.Month.ToString();
            if (month.Length == 1)
            {
                month = "0" + month;
            }
            string hour = someDate.Hour.ToString();
            if (hour.Length == 1)
            {
                hour = "0" + hour;
            }
            string min = someDate.Minute.ToString();
            if (min.Length == 1)
            {
                min = "0" + min;
            }
            string sec = someDate.Second.ToString();
            if (sec.Length == 1)
            {
                sec = "0" + sec;
            }

            // The date is written as year/MM/dd using the padded month and day.
            corp_curtime.text = someDate.Year.ToString() + "/" + month + "/" + day;

            corp_name.text = MainDataStorage.self.progress.currentUser.fullName;
            corp_sex.text = MainDataStorage.self.progress.currentUser.gender;
            corp_passport.text = MainDataStorage.self.progress.currentUser.passport;
            corp_date_birth.text = MainDataStorage.self.progress.currentUser.date_of_birth;
            corp_address.text = MainDataStorage.self.progress.currentUser.clinic_address;
            corp_clinic.text = MainDataStorage.self.progress.currentUser.clinic_name;
            corp_doctor_name.text = MainDataStorage.self.progress.currentUser.doctors_name;
        }
    }
}
