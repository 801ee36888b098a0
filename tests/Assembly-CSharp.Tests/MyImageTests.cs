/*
 * Checks that MyImage accepts a raycast point only inside the BoxCollider2D on its own object,
 * passing a null camera.
 */
using UnityEngine;
using Xunit;

[Collection("Engine")]
public class MyImageTests
{
    [Fact]
    public void RaycastCountsOnlyInsideCollider2D()
    {
        using var env = new TestEnv(server: false);
        var go = new GameObject("Btn");
        go.transform.position = new Vector3(10f, 0f, 0f);
        var img = go.AddComponent<MyImage>();
        go.AddComponent<BoxCollider2D>().size = new Vector2(2f, 2f);

        // The 2 by 2 box centred at x 10 spans x 9 to 11 and y -1 to 1.
        Assert.True(img.IsRaycastLocationValid(new Vector2(10.9f, 0.5f), null));
        Assert.False(img.IsRaycastLocationValid(new Vector2(11.1f, 0f), null));
        Assert.False(img.IsRaycastLocationValid(new Vector2(0f, 0f), null));
    }
}
