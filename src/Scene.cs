/*
 * Wraps a SceneDto and builds imageIndices as the image positions in order, e.g. [0,1,2] for three
 * images.
 */
using System.Collections.Generic;
using UnityEngine;

////////////////////////////////////////////
/// ゲーム - シーン
/// Date 2020/07/31
/// LastUpdate 2020/08/!8
///////////////////////////////////////////


class Scene
{
    SceneDto sceneDto;
    List<int> imageIndices;

    public Scene(SceneDto sceneDto)
    {
        this.sceneDto = sceneDto;

        imageIndices = new List<int>();
        for (int i = 0; i < sceneDto.images.Length; i++)
        {
            imageIndices.Add(i);
        }
    }

    /// <summary>
    /// Returns the wrapped instance itself, not a copy.
    /// </summary>
    public SceneDto GetSceneDto()
    {
        return sceneDto;
    }
}
