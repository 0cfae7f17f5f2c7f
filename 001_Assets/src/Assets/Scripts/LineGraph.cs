/*
 * Builds debug line geometry for a track and draws it each frame with immediate-mode GL after the
 * camera has rendered. DrawTrack samples the CarsManager centre, left and right sample sets at
 * evenly spaced parameters and fills parallel point arrays, then enables the component.
 * OnPostRender replays those arrays as GL line segments. lineCount is the state both sides share:
 * it sizes every array, and while it is zero nothing is drawn.
 */
using UnityEngine;

public class LineGraph : MonoBehaviour
{
	Vector3[] centerLine;
	Vector3[] leftBoundaryPos;
	Vector3[] rightBoundaryPos;
	Vector3[] leftShoulderPos;
	Vector3[] rightShoulderPos;
	Color[] leftColor;
	Color[] rightColor;
	Vector3[] leftRoadPos;
	Vector3[] rightRoadPos;

	Material lineMaterial;

	public float edgeOffset = 0.25f;
	int lineCount;

	public void DrawTrack(Track track)
	{
		// Each DrawTrack call builds a new material, so the previous one is destroyed first rather
		// than left behind.
		if (lineMaterial != null)
			Destroy(lineMaterial);
		lineMaterial = new Material( "Shader \"Lines/Colored Blended\" {" +
			"SubShader { Pass {  " +
			"Blend SrcAlpha OneMinusSrcAlpha  " +
			"ZWrite Off Cull Off Fog { Mode Off }  " +
			"BindChannels { Bind \"vertex\", vertex Bind \"color\", color }} } }" );
		//The shader is hidden in the editor, so make sure it doesn't linger in the scene when we're done:
		lineMaterial.hideFlags = HideFlags.HideAndDontSave;
		lineMaterial.shader.hideFlags = HideFlags.HideAndDontSave;

		// There is one sample per whole unit of spline length, truncated: a length of 250.7 gives
		// 250 points, and a length under 1 gives none.
		lineCount = (int)track.spline.length;

		centerLine = new Vector3[lineCount];
		leftBoundaryPos = new Vector3[lineCount];
		rightBoundaryPos = new Vector3[lineCount];
		leftShoulderPos = new Vector3[lineCount];
		rightShoulderPos = new Vector3[lineCount];
		leftRoadPos = new Vector3[lineCount];
		rightRoadPos = new Vector3[lineCount];
		leftColor = new Color[lineCount];
		rightColor = new Color[lineCount];

		var cm = GameObject.Find("main").GetComponent<CarsManager>();
		// One CachedSample is reused for every lookup, and each call overwrites it, so its fields
		// are read straight after each call.
		CarsManager.CachedSample cs = new CarsManager.CachedSample();
		for (int i = 0; i < lineCount; i++)
		{
			// t covers [0,1) in steps of 1/lineCount: with lineCount 4 it takes 0, 0.25, 0.5 and
			// 0.75, so t = 1 is never sampled.
			float t = (float)i/(float)lineCount;
			cm.GetCachedSample(ref cs, cm.CenterSamples, t);
			centerLine[i] = cs.position;
			cm.GetCachedSample(ref cs, cm.LeftSamples, t);
			// The boundary moves edgeOffset along -right on this side and +right on the other, and
			// each shoulder moves by the sample width the opposite way.
			leftBoundaryPos[i] = cs.position - edgeOffset * cs.right;
			leftShoulderPos[i] = cs.position + cs.width * cs.right;
			// The road line sits at a fixed default_track_width - edgeOffset from the centre along
			// the centre-to-edge direction, whatever the sample's own distance; if both points
			// coincide, normalized yields zero and the point stays on the centre.
			Vector3 roadDir = (cs.position - centerLine[i]).normalized;
			leftRoadPos[i] = centerLine[i] + (track.spline.default_track_width - edgeOffset) * roadDir;				
			cm.GetCachedSample(ref cs, cm.RightSamples, t);
			rightBoundaryPos[i] = cs.position + edgeOffset * cs.right;
			rightShoulderPos[i] = cs.position - cs.width * cs.right;
			roadDir = (cs.position - centerLine[i]).normalized;
			rightRoadPos[i] = centerLine[i] + (track.spline.default_track_width - edgeOffset) * roadDir;
			float colorT = 0.0f;
			float colorR = 0.0f;
			leftColor[i] =  Color.Lerp(Color.white, Color.red, colorT);
			rightColor[i] = Color.Lerp(Color.white, Color.red, colorR);
		}
		enabled = true;
	}

	void OnDestroy()
	{
		if (lineMaterial != null)
			Destroy(lineMaterial);
	}

	// Will be called after all regular rendering is done
	void OnPostRender()
	{
		// Before any DrawTrack call, lineMaterial is also null, so this early return keeps SetPass
		// from being reached.
		if (lineCount==0)
			return;

		// Apply the line material
		lineMaterial.SetPass(0);
		// GL.LINES consumes vertices in pairs, and every loop below emits exactly two per
		// iteration.
		GL.Begin(GL.LINES);

		GL.Color(Color.white);

		for (int i = 0; i < lineCount-1; i++)
		{
			// The centre line is dashed: each segment runs from point i only to the midpoint
			// toward i+1.
			GL.Vertex(centerLine[i]);
			GL.Vertex(0.5f*(centerLine[i] + centerLine[i+1]));
		}
		
		DrawLines(leftRoadPos,Color.blue);
		DrawLines(rightRoadPos,Color.blue);


		DrawLines(leftBoundaryPos,Color.red);
		DrawLines(rightBoundaryPos,Color.red);

		// Shoulder segments set a colour per vertex, so each segment can blend between the colours
		// at its two ends.
		for (int i = 0; i < lineCount-1; i++)
		{
			GL.Color(leftColor[i]);
			GL.Vertex(leftShoulderPos[i]);
			GL.Color(leftColor[i+1]);
			GL.Vertex(leftShoulderPos[i+1]);
		}
		for (int i = 0; i < lineCount-1; i++)
		{
			GL.Color(rightColor[i]);
			GL.Vertex(rightShoulderPos[i]);
			GL.Color(rightColor[i+1]);
			GL.Vertex(rightShoulderPos[i+1]);
		}


		GL.End();
	}
	
	/// <summary>
	/// Connects consecutive points in one colour. It must run between GL.Begin and GL.End, and it
	/// iterates to lineCount rather than to the array's length.
	/// </summary>
	void DrawLines(Vector3[] linesList, Color lineColor)
	{
		GL.Color(lineColor);
		for (int i = 0; i < lineCount-1; i++)
		{
			GL.Vertex(linesList[i]);
			GL.Vertex(linesList[i+1]);
		}
	}
}
