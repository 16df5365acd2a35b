/*
 * Scatters grass, flowers and mushrooms over a ground mesh, placing each one only where the
 * ground's albedo texture matches a chosen HSV color. Start checks the ground, then for each kind
 * calls TrySamplePoint over and over. Each call raycasts down at a random XZ inside the ground
 * bounds and tests the texel under the hit. Accepted points become CreateMatrix transforms for
 * grass and flowers, or prefab children for mushrooms. Update redraws the stored grass and flower
 * matrices with GPU instancing every frame, using only the filled entries. Sampling reads
 * groundBounds, groundMask, groundTexture and targetH, so Start sets all of them before its spawn
 * loops.
 */
using UnityEngine;

namespace AIGame.Core
{
    public class FoilageManager : MonoBehaviour
    {
        [Header("Grass & Instancing")]
        public Mesh grassMesh;
        public Material grassMaterial;
        [Tooltip("Total blades to attempt to spawn")]
        public int grassCount = 1000;  // attempts to spawn blades

        [Header("Flower & Instancing")]
        public Mesh flowerMesh;
        public Material flowerMaterial;
        [Tooltip("Total flowers to attempt to spawn")]
        public int flowerCount = 200;  // attempts to spawn flowers

        [Header("Mushroom & GameObjects")]
        public GameObject mushroomPrefab;
        [Tooltip("Total mushrooms to attempt to spawn")]
        public int mushroomCount = 50; // attempts to spawn mushrooms
        [Tooltip("Fixed scale for all mushrooms")]
        public Vector3 mushroomScale = new Vector3(100f, 100f, 100f);

        [Header("Ground Reference")]
        [Tooltip("The GameObject with MeshRenderer + MeshCollider")]
        public GameObject ground;
        public GameObject parent;

        [Header("Color Filter (HSV)")]
        [Tooltip("Which hue to spawn on")]
        public Color spawnColor = Color.green;
        /// <summary>
        /// Hue is circular on 0 to 1, so two hues can be at most 0.5 apart, which is why the slider
        /// stops there.
        /// </summary>
        [Range(0f, 0.5f)] public float hueTolerance = 0.05f;
        /// <summary>
        /// Texels whose saturation or value falls below these thresholds are rejected whatever
        /// their hue, so grayish or dark patches stay bare even when the hue is close.
        /// </summary>
        [Range(0f, 1f)] public float minSaturation = 0.3f;
        [Range(0f, 1f)] public float minValue = 0.3f;

        [Header("Variation")]
        public float maxTiltAngle = 5f;
        /// <summary>
        /// Each Vector2 is a (min, max) pair given to Random.Range for the X, Y and Z scale of one
        /// grass or flower matrix.
        /// </summary>
        public Vector2 widthRange = new Vector2(0.8f, 1.2f);
        public Vector2 heightRange = new Vector2(0.9f, 1.5f);
        public Vector2 depthRange = new Vector2(0.5f, 1f);

        [Header("Raycast & Attempts")]
        public float rayHeight = 50f;
        public float rayDepth = 100f;
        [Tooltip("How many total random tries per instance")]
        public int maxAttemptsMul = 10;

        // internal data
        private Texture2D groundTexture;
        private Matrix4x4[] grassMatrices;
        private Matrix4x4[] flowerMatrices;
        private int grassSpawned, flowerSpawned, mushroomSpawned;
        private Bounds groundBounds;
        [SerializeField]
        private LayerMask groundMask;
        /// <summary>
        /// Hue of spawnColor, converted once in Start so that TrySamplePoint does not convert it on
        /// every sample.
        /// </summary>
        private float targetH;

        void Start()
        {
            // validate ground
            if (ground == null)
            {
                Debug.LogError("Assign your ground GameObject in the inspector.");
                enabled = false;
                return;
            }
            // The renderer supplies both the world bounds and the albedo texture. The MeshCollider
            // is needed because RaycastHit.textureCoord only returns mesh UVs when the hit
            // collider is a MeshCollider.
            var mr = ground.GetComponent<MeshRenderer>();
            var col = ground.GetComponent<MeshCollider>();
            if (mr == null || col == null)
            {
                Debug.LogError("Ground needs both MeshRenderer and MeshCollider.");
                enabled = false;
                return;
            }

            // enable GPU instancing support
            if (grassMaterial != null)
                grassMaterial.enableInstancing = true;
            if (flowerMaterial != null)
                flowerMaterial.enableInstancing = true;

            // set up ground layer
            groundMask = 1 << ground.layer;

            // grab readable texture
            groundTexture = mr.sharedMaterial.mainTexture as Texture2D;
            if (groundTexture == null || !groundTexture.isReadable)
            {
                Debug.LogError("Ground material needs a readable Texture2D albedo.");
                enabled = false;
                return;
            }

            groundBounds = mr.bounds;

            // allocate
            grassMatrices = new Matrix4x4[grassCount];
            flowerMatrices = new Matrix4x4[flowerCount];
            grassSpawned = flowerSpawned = mushroomSpawned = 0;

            // filter parameters
            Color.RGBToHSV(spawnColor, out targetH, out float targetS, out float targetV);

            // spawn blades
            int attempts = 0, maxAttempts = grassCount * maxAttemptsMul;
            // Each accepted sample fills the next free slot. The loop ends when every slot is full
            // or the attempt cap is reached, whichever comes first.
            while (grassSpawned < grassCount && attempts < maxAttempts)
            {
                attempts++;
                if (TrySamplePoint(out Vector3 p))
                {
                    grassMatrices[grassSpawned++] = CreateMatrix(p);
                }
            }
            if (grassSpawned < grassCount)
                Debug.LogWarning($"Spawned only {grassSpawned}/{grassCount} blades after {attempts} attempts.");

            // spawn flowers
            attempts = 0;
            maxAttempts = flowerCount * maxAttemptsMul;
            while (flowerSpawned < flowerCount && attempts < maxAttempts)
            {
                attempts++;
                if (TrySamplePoint(out Vector3 p))
                {
                    flowerMatrices[flowerSpawned++] = CreateMatrix(p);
                }
            }
            if (flowerSpawned < flowerCount)
                Debug.LogWarning($"Spawned only {flowerSpawned}/{flowerCount} flowers after {attempts} attempts.");

            // spawn mushrooms
            if (mushroomPrefab != null)
            {
                attempts = 0;
                maxAttempts = mushroomCount * maxAttemptsMul;
                while (mushroomSpawned < mushroomCount && attempts < maxAttempts)
                {
                    attempts++;
                    if (TrySamplePoint(out Vector3 p))
                    {
                        var go = Instantiate(
                            mushroomPrefab,
                            p,
                            Quaternion.Euler(-90f, 0f, 0f),
                            transform
                        );
                        go.transform.localScale = mushroomScale;
                        mushroomSpawned++;
                    }
                }
                if (mushroomSpawned < mushroomCount)
                    Debug.LogWarning($"Spawned only {mushroomSpawned}/{mushroomCount} mushrooms after {attempts} attempts.");
            }
        }

        /// <summary>
        /// DrawMeshInstanced renders only for the frame in which it is called, so both draws repeat
        /// every Update. Shadows are neither cast nor received, and the zero counts guard skips a
        /// kind that spawned nothing.
        /// </summary>
        void Update()
        {
            // draw instanced blades
            if (grassSpawned > 0)
                Graphics.DrawMeshInstanced(
                    grassMesh, 0, grassMaterial,
                    grassMatrices, grassSpawned,
                    null, UnityEngine.Rendering.ShadowCastingMode.Off, false
                );

            // draw instanced flowers
            if (flowerSpawned > 0)
                Graphics.DrawMeshInstanced(
                    flowerMesh, 0, flowerMaterial,
                    flowerMatrices, flowerSpawned,
                    null, UnityEngine.Rendering.ShadowCastingMode.Off, false
                );
        }

        /// <summary>
        /// Returns true with the world hit point when a downward ray from a random XZ inside
        /// groundBounds lands on the ground layer and the bilinear texel color at the hit UV passes
        /// the hue, saturation and value filters. Otherwise it returns false with Vector3.zero.
        /// </summary>
        private bool TrySamplePoint(out Vector3 hitPoint)
        {
            hitPoint = Vector3.zero;

            // random XZ
            float x = Random.Range(groundBounds.min.x, groundBounds.max.x);
            float z = Random.Range(groundBounds.min.z, groundBounds.max.z);

            // raycast down
            if (!Physics.Raycast(
                    new Vector3(x, groundBounds.max.y + rayHeight, z),
                    Vector3.down, out RaycastHit hit,
                    rayDepth, groundMask))
            {
                return false;
            }

            // sample texture & HSV
            Vector2 uv = hit.textureCoord;
            Color.RGBToHSV(
                groundTexture.GetPixelBilinear(uv.x, uv.y),
                out float h, out float s, out float v
            );

            // hue difference
            float diff = Mathf.Abs(h - targetH);
            // Takes the wrap-around hue distance. With h 0.98 and targetH 0.02, the raw difference
            // 0.96 becomes 1 - 0.96 = 0.04, which passes a 0.05 tolerance.
            if (diff > 0.5f) diff = 1f - diff;

            if (diff > hueTolerance || s < minSaturation || v < minValue)
            {
                hitPoint = Vector3.zero;
                return false;
            }

            hitPoint = hit.point;
            return true;
        }

        /// <summary>
        /// Builds a TRS matrix at the sampled point with a random yaw over the full circle, small
        /// random tilts, and a random non-uniform scale drawn from the three ranges.
        /// </summary>
        private Matrix4x4 CreateMatrix(Vector3 position)
        {
            // random yaw
            float yaw = Random.Range(0f, 360f);

            // random small tilts
            float tx = Random.Range(-maxTiltAngle, maxTiltAngle);
            float ty = Random.Range(-maxTiltAngle, maxTiltAngle);

            // apply pitch (-90°) first, then yaw & tilts
            Quaternion rot = Quaternion.Euler(tx, yaw, ty)
                           * Quaternion.Euler(-90f, 0f, 0f);

            // random scale
            float w = Random.Range(widthRange.x, widthRange.y);
            float h = Random.Range(heightRange.x, heightRange.y);
            float d = Random.Range(depthRange.x, depthRange.y);

            Vector3 scale = new Vector3(w, h, d);
            return Matrix4x4.TRS(position, rot, scale);
        }

        /// <summary>
        /// Returns a random scale vector.
        /// </summary>
        private Vector3 CreateScale()
        {
            float scaleX = Random.Range(widthRange.x, widthRange.y);
            float scaleY = Random.Range(heightRange.x, heightRange.y);
            float scaleZ = Random.Range(depthRange.x, depthRange.y);
            return new Vector3(scaleX, scaleY, scaleZ);
        }
    }
}
