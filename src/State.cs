/*
 * Plain data: one timestamped snapshot of position, velocity, angular velocity and three
 * rotations.
 */
using System;
using UnityEngine;

[Serializable]
public class State
{
    public float timestamp;
    public Vector3 pos;
    public Vector3 velocity;
    public Quaternion turRot;
    public Quaternion barRot;
    public Quaternion rot;
    public Vector3 angularVelocity;
}
