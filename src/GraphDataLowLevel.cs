/*
 * Plots one channel of sample points as a line scaled to a fixed box. SetData reads the channel
 * into rawData and calls PrepareData, which shifts the values so the minimum is zero and returns
 * the maximum. The caller then passes a maximum to FinalizeData, which scales the data and places
 * the LineRenderer vertices.
 */
using UnityEngine;
using System.Linq;

public class GraphDataLowLevel : MonoBehaviour {
    public Color regularColor;
    private float step = 0.6f;
    public float maxLength = 300;
    public float verticalAmount = 330;
    private float yPos;
    private float[] myData;
    /// <summary>
    /// Static, so all instances share one material. It is only created when no LineRenderer is
    /// present.
    /// </summary>
    static Material lineMaterial;
    private float maxData, minData;
    private LineRenderer lr;
    private bool isLR = false;
    private float[] rawData;

    void Start() {
        lr = GetComponent<LineRenderer>();
        if (lr != null) {
            isLR = true;
        }
    }

    private bool isTreshhold = false;
    private float delta;

    private int maxPoints;
    internal void SetMaxPoints(int _maxPoints) {
        maxPoints = _maxPoints;
    }

    private void CreateLineMaterial() {
        if (isLR) {
            return;
        }
        // HideAndDontSave keeps the material out of the scene and out of unloading.
        if (!lineMaterial) {
            lineMaterial = new Material(Shader.Find("Hidden/Internal-Colored"));
            lineMaterial.hideFlags = HideFlags.HideAndDontSave;
            // Turn on alpha blending
            lineMaterial.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            lineMaterial.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            // Turn backface culling off
            lineMaterial.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            // Turn off depth writes
            lineMaterial.SetInt("_ZWrite", 0);
        }
    }

    public void ResetData() {
        myData = new float[0];
        rawData = new float[0];
        PrepareData();
    }

    public void OnRenderObject() {
    }

    /// <summary>
    /// An empty input is replaced by a single zero, because Min and Max throw on an empty sequence.
    /// Example: raw [100, 130, 120] is shifted to [0, 30, 20] and 30 is returned; delta keeps the
    /// unshifted range, also 30.
    /// </summary>
    private float PrepareData() {
        if (rawData.Length == 0) {
            rawData = new float[1];
        }
        maxData = -999999;
        minData = 999999;
        myData = new float[rawData.Length];
        minData = rawData.Min();
        maxData = rawData.Max();
        delta = maxData - minData;
        if (!isTreshhold) {
            for (int i = 0; i < rawData.Length; i++)
                rawData[i] -= minData;
        }
        minData = rawData.Min();
        maxData = rawData.Max();
        return maxData;
    }

    /// <summary>
    /// Scales each value to 0..verticalAmount against _max. Example: [0, 30, 20] with _max 30 and
    /// verticalAmount 330 gives [0, 330, 220]. A zero range puts every point at 0. In threshold
    /// mode the floor is forced to 0.
    /// </summary>
    public void FinalizeData(float _max) {
        maxData = _max;
        if (isTreshhold) {
            minData = 0;
        }
        for (int i = 0; i < rawData.Length; i++) {
            if ((maxData - minData) != 0) {
                myData[i] = (rawData[i] - minData) / (maxData - minData) * verticalAmount;
            }
            else {
                myData[i] = 0;
            }
        }
        if (isLR) {
            step = maxLength / myData.Length;
            // Beyond maxPoints the line spans maxLength; otherwise the spacing is maxLength /
            // maxPoints. Example: maxLength 300, maxPoints 60 and 30 points give a step of 5, so
            // the last point sits at x = 145.
            if (myData.Length > maxPoints) {
                step = maxLength / myData.Length;
            }
            else {
                float pointsFraction = (float)myData.Length / maxPoints;
                step = (maxLength * pointsFraction) / myData.Length;
            }
            lr.positionCount = myData.Length;
            float xpos = 0;
            int j = 0;
            foreach (float f in myData) {
                lr.SetPosition(j, new Vector3(xpos, f, -1));
                xpos += step;
                j++;
            }
        }
    }

    /// <summary>
    /// channel is the column read. When cntPoints is 0 the full row count is used, and it is never
    /// allowed to exceed the rows available.
    /// </summary>
    internal float SetData(TelvoMex.Point[,] points, int channel, int cntPoints, bool isRaw, bool _isTreshhold = false) {
        // The LineRenderer is fetched here too, because SetData can run before Start.
        if (lr == null) {
            lr = GetComponent<LineRenderer>();
            if (lr != null) {
                isLR = true;
            }
        }
        isTreshhold = _isTreshhold;
        if (points == null) {
            rawData = new float[1];
            myData = new float[rawData.Length];
            minData = 0;
            maxData = 0;
            return 0;
        }
        if (cntPoints == 0) {
            if (points == null) {
                rawData = new float[1];
                myData = new float[rawData.Length];
                minData = 0;
                maxData = 0;
                return 0;
            }
            if (!_isTreshhold) {
                if (points.Length > TelvoMex.Sample.CHANNELS) {
                    cntPoints = points.Length / TelvoMex.Sample.CHANNELS;
                }
            }
        }

        if (!_isTreshhold) {
            if (cntPoints > points.Length / TelvoMex.Sample.CHANNELS) {
                cntPoints = points.Length / TelvoMex.Sample.CHANNELS;
            }
        }

        rawData = new float[cntPoints];
        if (!isTreshhold) {
            for (int i = 0; i < cntPoints; i++) {
                try {
                    // A null point or an index out of range returns 0 and leaves a single zero
                    // value, so the graph draws flat.
                    if (points[i, channel] == null) {
                        rawData = new float[1];
                        myData = new float[rawData.Length];
                        return 0;
                    }
                }
                catch {
                    rawData = new float[1];
                    myData = new float[rawData.Length];
                    Debug.Log("GraphDataLowLevel error - points[i, v] out of bonds");
                    return 0;
                }
                if (isRaw) {
                    rawData[i] = (float)points[i, channel].RawY;
                }
                else {
                    rawData[i] = (float)points[i, channel].Y;
                }
            }
        }
        else {
            // Threshold mode draws a flat line of 35 copies of the Y value of the first point.
            rawData = new float[35];
            for (int i = 0; i < 35; i++) {
                rawData[i] = (float)points[0, 0].Y;
            }
        }
        return PrepareData();
    }
}
