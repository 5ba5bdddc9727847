/*
 * Draws the HUD for the local owner of this vehicle only: the scoreboard while Tab is held, then
 * weapon, ammo, reload timer, fuel, kits, damage names, repair countdown and a centred crosshair.
 * It reads live values from the DamageHandler and spawnscript that Awake finds, and from
 * currentWeapon.
 */
using System;
using System.Collections;
using Boo.Lang.Runtime;
using UnityEngine;

[Serializable]
public class GUIHandler : MonoBehaviour
{
    public spawnscript spawn;
    public DamageHandler handler;
    public Weapon currentWeapon;
    public Texture crosshair;

    public virtual void Awake()
    {
        this.spawn = (spawnscript)GameObject.Find("code").GetComponent(typeof(spawnscript));
        this.handler = (DamageHandler)this.transform.GetComponent(typeof(DamageHandler));
    }

    public virtual void OnGUI()
    {
        object owner = ((NetworkOwner)this.transform.GetComponent(typeof(NetworkOwner))).owner;
        object ownerStr = ((NetworkOwner)this.transform.GetComponent(typeof(NetworkOwner))).ownerStr;
        // Hidden on other players' vehicles and on vehicles whose ownership Die has cleared.
        if (!RuntimeServices.EqualityOperator(owner, Network.player) || RuntimeServices.EqualityOperator(ownerStr, string.Empty))
        {
            return;
        }

        if (Input.GetKey(KeyCode.Tab))
        {
            GUILayout.BeginArea(new Rect(10f, 200f, 200f, 600f));
            GUILayout.Label(this.spawn.scoreboard, new GUILayoutOption[0]);
            GUILayout.EndArea();
        }
        string str = string.Empty;
        // Lists each damage name on its own line, or shows "None" when the list is empty.
        if (this.handler.damageNames.length > 0)
        {
            IEnumerator enumerator = this.handler.damageNames.GetEnumerator();
            while (enumerator.MoveNext())
            {
                object damageName = enumerator.Current;
                str = str + damageName + "\n";
            }
        }
        else
        {
            str = "None";
        }
        int ammoLeft = this.currentWeapon.ammo;
        string weaponName = this.currentWeapon.name;
        string loading = string.Empty;
        // Fuel is shown to one decimal place, so 99.87 appears as 99.9.
        string fuel = "\nFuel: " + System.Math.Round(this.handler.fuelAmount, 1);
        string repairKits = "\nRepair kits: " + this.handler.repairKits;

        if (Time.time < this.currentWeapon.nextShot)
        {
            // Rounds to tenths. For example, 1.234 seconds becomes 12.34, rounds to 12 and is
            // shown as 1.2.
            float timeLeft = Mathf.Round((this.currentWeapon.nextShot - Time.time) * 10) / 10;
            loading = "Loading..." + timeLeft;
        }
        // The panel's top-left corner sits 200 pixels in from the right and bottom edges.
        GUILayout.BeginArea(new Rect(Screen.width - 200, Screen.height - 200, Screen.width, Screen.height));
        GUILayout.Label(weaponName + ": " + ammoLeft + " " + loading + fuel + repairKits + "\nDamage:\n" + str, new GUILayoutOption[0]);
        if (this.handler.repairing)
        {
            // Math.Round rounds to whole seconds with midpoints going to even, so 2.5 seconds left
            // shows as 2.
            GUILayout.Label("Repairing... " + System.Math.Round(this.handler.repairCompleteAt - Time.time), new GUILayoutOption[0]);
        }
        GUILayout.EndArea();

        // Passing the crosshair as the area background draws it at native size, centred on the
        // screen.
        GUILayout.BeginArea(new Rect(Screen.width / 2 - this.crosshair.width / 2, Screen.height / 2 - this.crosshair.height / 2, this.crosshair.width, this.crosshair.height),crosshair);

        GUILayout.EndArea();
    }
}
