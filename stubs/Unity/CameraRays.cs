// Stand-in for UnityEngine.Camera's screen/world conversions, for a plain perspective camera.
namespace UnityEngine
{
    public partial class Camera
    {
        float HalfHeight => Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);

        float Aspect => (float)pixelWidth / pixelHeight;

        public Ray ScreenPointToRay(Vector3 position)
        {
            var t = transform;
            var x = (2f * position.x / pixelWidth - 1f) * HalfHeight * Aspect;
            var y = (2f * position.y / pixelHeight - 1f) * HalfHeight;
            // The ray here starts at the camera's position, while Unity starts it on the near clip
            // plane.
            return new Ray(t.position, (t.forward + t.right * x + t.up * y).normalized);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var t = transform;
            var d = position - t.position;
            var z = Vector3.Dot(d, t.forward);
            var h = HalfHeight * z;
            return new Vector3((Vector3.Dot(d, t.right) / (h * Aspect) + 1f) * 0.5f * pixelWidth, (Vector3.Dot(d, t.up) / h + 1f) * 0.5f * pixelHeight, z);
        }
    }
}
