/*
 * Loads the current test's sample points into four line graphs, one per channel index 0 to 3, and
 * returns the highest maximum among the visible graphs. Before loading, each graph's visibility is
 * set from the legend status dictionary and its point limit from ClusterDesktop. FinalizeData then
 * passes a single maximum, such as the one SetData returns, to all four graphs.
 */
using System.Collections.Generic;
using UnityEngine;

public class ChartsManager : MonoBehaviour
{
		public GraphDataLowLevel red;
		public GraphDataLowLevel yellow;
		public GraphDataLowLevel blue;
		public GraphDataLowLevel green;
    private static int indx = 0;

		public float SetData(GadgetElement el) {
        float maxRed = 0f;
        float maxYel = 0f;
        float maxBlue = 0f;
        float maxGreen = 0f;

        // Visibility must be applied first, because the activeInHierarchy checks below depend on
        // it.
        SetChartsVisible(MultiChartsDesktop.legStatus);

				// All four graphs get the same point limit from the ClusterDesktop on
				// CoreDesktop.self.
				red.SetMaxPoints(CoreDesktop.self.GetComponent<ClusterDesktop>().maxPoints);
				yellow.SetMaxPoints(CoreDesktop.self.GetComponent<ClusterDesktop>().maxPoints);
				blue.SetMaxPoints(CoreDesktop.self.GetComponent<ClusterDesktop>().maxPoints);
				green.SetMaxPoints(CoreDesktop.self.GetComponent<ClusterDesktop>().maxPoints);

        // Hidden graphs still receive their data, but their return value is dropped, so only
        // visible channels count toward the maximum. maxRed holds the running maximum across
        // channels.
        if (red.gameObject.activeInHierarchy) {
				     maxRed = red.SetData(el.CurTest.sample.Points, 0, el.CurTest.cntPoints, DetailsDesktop.isRaw, false);
        }else {
    				     red.SetData(el.CurTest.sample.Points, 0, el.CurTest.cntPoints, DetailsDesktop.isRaw, false);
        }

        if (yellow.gameObject.activeInHierarchy) {
				     maxYel = yellow.SetData(el.CurTest.sample.Points, 1, el.CurTest.cntPoints, DetailsDesktop.isRaw, false);
				     maxRed = Mathf.Max(maxRed, maxYel);
        }else {
    				     yellow.SetData(el.CurTest.sample.Points, 1, el.CurTest.cntPoints, DetailsDesktop.isRaw, false);
				     maxRed = Mathf.Max(maxRed, maxYel);
        }

        if (blue.gameObject.activeInHierarchy) {
				     maxBlue = blue.SetData(el.CurTest.sample.Points, 2, el.CurTest.cntPoints, DetailsDesktop.isRaw, false);
				     maxRed = Mathf.Max(maxRed, maxBlue);

        }else {
				     blue.SetData(el.CurTest.sample.Points, 2, el.CurTest.cntPoints, DetailsDesktop.isRaw, false);
				     maxRed = Mathf.Max(maxRed, maxBlue);
        }

        if (green.gameObject.activeInHierarchy) {
				     maxGreen = green.SetData(el.CurTest.sample.Points, 3, el.CurTest.cntPoints, DetailsDesktop.isRaw, false);
				     maxRed = Mathf.Max(maxRed, maxGreen);
        }else {
				     green.SetData(el.CurTest.sample.Points, 3, el.CurTest.cntPoints, DetailsDesktop.isRaw, false);
				     maxRed = Mathf.Max(maxRed, maxGreen);
        }
 
		// Because every channel maximum starts at 0, the result is never below 0, including when
		// all graphs are hidden.
		return maxRed;
		}

    /// <summary>
    /// The dictionary must contain all four colour keys; a missing key makes the indexer throw
    /// KeyNotFoundException.
    /// </summary>
    internal void SetChartsVisible(Dictionary<string, bool> legStatus) {
       red.gameObject.SetActive(legStatus["red"]);       
       yellow.gameObject.SetActive(legStatus["yellow"]);       
       blue.gameObject.SetActive(legStatus["blue"]);       
       green.gameObject.SetActive(legStatus["green"]);       
    }

    /// <summary>
    /// Simplifies the line with a tolerance of 2 and bakes it into a mesh as seen from the
    /// interface camera. It then adds a convex MeshCollider that uses this mesh.
    /// </summary>
    private void CreateMeshAndCollider(GraphDataLowLevel elem) {
        UnityEngine.LineRenderer lr = elem.GetComponent<UnityEngine.LineRenderer>();
        lr.Simplify(2f) ;
        UnityEngine.MeshCollider meshCollider = elem.gameObject.AddComponent<UnityEngine.MeshCollider>()  ;
        UnityEngine.Mesh mesh = new Mesh();
        mesh.name = "LineMesh(Clone)";
        lr.BakeMesh(mesh, CoreDesktop.self.interface_camera, false);
         meshCollider.sharedMesh = mesh ;
         meshCollider.convex = true ;

    }

		public void Update() {
		}

		/// <summary>
		/// The same value goes to every graph, hidden ones included.
		/// </summary>
		public void FinalizeData(float max) {
				red.FinalizeData(max);
				yellow.FinalizeData(max);
				blue.FinalizeData(max);
				green.FinalizeData(max);
		}


}
