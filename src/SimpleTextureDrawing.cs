/*
 * Draws the first two render textures through one material as stacked 300-pixel squares at the
 * screen's right edge.
 */
using UnityEngine;

public class SimpleTextureDrawing : MonoBehaviour
{
	public Material aMaterial;
	public RenderTexture[] aTextures;

	void OnGUI()
	{
		Graphics.DrawTexture(new Rect(Screen.width - 300,0, 300, 300), aTextures[0], aMaterial);
		Graphics.DrawTexture(new Rect(Screen.width - 300,302, 300, 300), aTextures[1], aMaterial);
	}
}
