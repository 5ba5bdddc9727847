/*
 * Plain per-weapon data. GUIHandler shows name and ammo, and treats nextShot as the Time.time at
 * which reloading ends.
 */
using System;
using UnityEngine;

[Serializable]
public class Weapon
{
    public string name;
    public float loadingTime;
    public int ammo;
    public GameObject bullet;
    public float muzzleVelocity;
    public float recoil = 0f;
    public Transform hardpoint;
    public float nextShot = 0f;
    public Transform fireEffect;
    public AudioClip sound;
}
