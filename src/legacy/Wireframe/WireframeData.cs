/*
 * Component exposing a triangle mesh field that can be assigned in the inspector.
 */
using UnityEngine;

public class WireframeData : MonoBehaviour
{
    public Mesh triangleMesh;
}
