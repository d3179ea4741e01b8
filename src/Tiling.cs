/*
 * Drifts this object by vel each frame, wrapping the offset within 12 units of the player's
 * 12-unit cell.
 */
using UnityEngine;

public class Tiling : MonoBehaviour
{
    private Vector2 position;
    public Transform playerPos;
    public Vector2 vel;

    // Update is called once per frame
    private void Update()
    {
        position += vel * Time.deltaTime;
        // Truncates before dividing, so cells round toward zero.
        int x_add = (int)playerPos.transform.position.x / 12;
        int y_add = (int)playerPos.transform.position.y / 12;
        transform.position = new Vector2(position.x % 12 + (x_add*12),position.y % 12 + (y_add * 12));
    }
}
