// Stand-in for the game: ResourceRoot, the Mistlands root that feeds sap collectors.
using UnityEngine;

public class ResourceRoot : MonoBehaviour
{
}
