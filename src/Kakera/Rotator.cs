/*
 * Spins its GameObject each frame by rotationVector, scaled by deltaTime to give degrees per
 * second.
 */
using UnityEngine;

namespace Kakera
{
	public class Rotator : MonoBehaviour {
		[SerializeField] private Vector3 rotationVector;

		void Update () {
			transform.Rotate(rotationVector * Time.deltaTime);
		}
	}
}
