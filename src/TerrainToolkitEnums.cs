/*
 * Declares the FeatureType enum of three terrain kinds; the component class beside it is empty.
 */
using UnityEngine;

public enum FeatureType { Mountains, Hills, Plateaus  }

public class TerrainToolkitEnums : MonoBehaviour {



}
