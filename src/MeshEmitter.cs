/*
 * Holds an inspector-editable array of MeshParticleEmitter settings, each pairing a Transform with
 * size, energy, emission and velocity ranges.
 */
using UnityEngine;

public class MeshEmitter : MonoBehaviour
{
	public MeshParticleEmitter[] emitters = new MeshParticleEmitter[1];
}

[System.Serializable]
public class MeshParticleEmitter
{
	public Transform @object;
	public float minSize;
	public float maxSize;
	public float minEnergy;
	public float maxEnergy;
	public int minEmission;
	public float maxEmission;
	public float minVelocity;
	public float maxVelocity;
}
