/*
 * Drives an orthographic camera from mouse, touch and keyboard input each frame, then reports the
 * visible grid area to the simulation host. Update sends input to touch handling whenever any
 * touch exists, otherwise to mouse handling, then applies keyboard pan and zoom, and last pushes a
 * floor/cell rectangle widened by margins through SimHost.SetViewRect. Drag panning remembers the
 * world point under the pointer when the drag starts and moves the camera so that point stays
 * under the pointer. Zooming uses the same idea around a screen point. Update does nothing until
 * Init has set both the camera and the host.
 */
using UnityEngine;

namespace TowerTime.Client
{
    // Orthographic tower-view camera: drag pans, scroll/pinch zooms, WASD/arrows pan.
    public sealed class CameraRig : MonoBehaviour
    {
        /// <summary>
        /// Limits for orthographicSize, which is half the view height in world units; every zoom
        /// goes through ZoomTowards, which clamps to them.
        /// </summary>
        public const float MinOrtho = 3f;
        public const float MaxOrtho = 200f;

        // Margins beyond the visible rect, in floors and cells.
        private const int ViewMarginFloors = 4;
        private const int ViewMarginCells  = 8;

        private Camera _cam;
        private SimHost _host;

        /// <summary>
        /// Panning moves the camera so that this world point stays under the pointer.
        /// </summary>
        private Vector3 _dragOriginWorld;
        private bool _dragging;
        /// <summary>
        /// Finger distance in pixels from the previous frame; 0 means there is no baseline yet, so
        /// the first two-finger frame only records a distance.
        /// </summary>
        private float _lastPinchDistance;

        public void Init(SimHost host)
        {
            _host = host;
            _cam = GetComponent<Camera>();
            if (_cam == null) _cam = Camera.main;
            PushViewRect();
        }

        void Update()
        {
            if (_cam == null || _host == null) return;
            bool overUi = BuildPalette.PointerOverUI;

            if (Input.touchCount > 0) HandleTouch(overUi);
            else HandleMouse(overUi);

            HandleKeyboard();
            PushViewRect();
        }

        private void HandleMouse(bool overUi)
        {
            // Left, right or middle drag pans; left drag is ignored while a
            // palette handle is being dragged.
            bool handleBusy = BuildPalette.DraggingHandle;
            // A drag can only start on a button-down frame while the pointer is outside the UI.
            // Once started, it continues while a button is held, even over the UI.
            bool startDrag = (!overUi && ((!handleBusy && Input.GetMouseButtonDown(0))
                             || Input.GetMouseButtonDown(1) || Input.GetMouseButtonDown(2)));
            bool dragHeld = (!handleBusy && Input.GetMouseButton(0)) || Input.GetMouseButton(1)
                            || Input.GetMouseButton(2);
            if (startDrag)
            {
                _dragging = true;
                _dragOriginWorld = _cam.ScreenToWorldPoint(Input.mousePosition);
            }
            else if (_dragging && dragHeld)
            {
                Vector3 current = _cam.ScreenToWorldPoint(Input.mousePosition);
                // Example: the origin is at world x 10 and the pointer now maps to x 8, so the
                // camera moves +2, which puts x 10 back under the pointer.
                Vector3 delta = _dragOriginWorld - current;
                delta.z = 0f;
                transform.position += delta;
            }
            else
            {
                _dragging = false;
            }

            float scroll = Input.mouseScrollDelta.y;
            if (!overUi && Mathf.Abs(scroll) > 0.001f)
            {
                // A scroll of +1 gives a factor of 0.9, so the view shrinks 10% and zooms in; a
                // scroll of -2 gives about 1.235.
                ZoomTowards(Input.mousePosition, Mathf.Pow(0.9f, scroll));
            }
        }

        private void HandleTouch(bool overUi)
        {
            // Both fields are reset so that a gesture interrupted by the UI cannot resume from a
            // stale origin or pinch baseline.
            if (overUi || BuildPalette.DraggingHandle) { _dragging = false; _lastPinchDistance = 0f; return; }

            if (Input.touchCount == 1)
            {
                // Clearing the baseline here means a later pinch starts fresh instead of jumping.
                _lastPinchDistance = 0f;
                Touch t = Input.GetTouch(0);
                if (t.phase == TouchPhase.Began)
                {
                    _dragging = true;
                    _dragOriginWorld = _cam.ScreenToWorldPoint(t.position);
                }
                else if (_dragging && (t.phase == TouchPhase.Moved || t.phase == TouchPhase.Stationary))
                {
                    Vector3 current = _cam.ScreenToWorldPoint(t.position);
                    Vector3 delta = _dragOriginWorld - current;
                    delta.z = 0f;
                    transform.position += delta;
                }
                else if (t.phase == TouchPhase.Ended || t.phase == TouchPhase.Canceled)
                {
                    _dragging = false;
                }
            }
            else if (Input.touchCount >= 2)
            {
                _dragging = false;
                Touch a = Input.GetTouch(0), b = Input.GetTouch(1);
                float dist = Vector2.Distance(a.position, b.position);
                // The 1-pixel guard skips the first pinch frame and avoids dividing by a near-zero
                // distance. Example: fingers spreading from 200 to 250 px give a factor of 0.8,
                // which zooms in.
                if (_lastPinchDistance > 1f && dist > 1f)
                {
                    Vector2 mid = (a.position + b.position) * 0.5f;
                    ZoomTowards(mid, _lastPinchDistance / dist);
                }
                _lastPinchDistance = dist;
            }
        }

        private void HandleKeyboard()
        {
            float pan = 0f, vy = 0f;
            if (Input.GetKey(KeyCode.LeftArrow) || Input.GetKey(KeyCode.A)) pan -= 1f;
            if (Input.GetKey(KeyCode.RightArrow) || Input.GetKey(KeyCode.D)) pan += 1f;
            if (Input.GetKey(KeyCode.DownArrow) || Input.GetKey(KeyCode.S)) vy -= 1f;
            if (Input.GetKey(KeyCode.UpArrow) || Input.GetKey(KeyCode.W)) vy += 1f;
            if (pan != 0f || vy != 0f)
            {
                // Speed scales with zoom, so a pan crosses the same share of the screen per second
                // at any zoom; at size 10 that is 15 units per second. unscaledDeltaTime keeps it
                // independent of Time.timeScale.
                float speed = _cam.orthographicSize * 1.5f;
                transform.position += new Vector3(pan, vy, 0f) * (speed * Time.unscaledDeltaTime);
            }

            if (Input.GetKeyDown(KeyCode.Space) && _host != null) _host.TogglePause();

            bool zoomIn = Input.GetKey(KeyCode.Equals) || Input.GetKey(KeyCode.Plus) || Input.GetKey(KeyCode.KeypadPlus);
            bool zoomOut = Input.GetKey(KeyCode.Minus) || Input.GetKey(KeyCode.KeypadMinus);
            // XOR makes pressing both zoom directions cancel out. Per-frame factors compound to
            // 2.2x per second, so holding minus for one second multiplies the size by 2.2 before
            // clamping.
            if (zoomIn ^ zoomOut)
            {
                float dir = zoomOut ? 1f : -1f;
                Vector2 center = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
                ZoomTowards(center, Mathf.Pow(2.2f, dir * Time.unscaledDeltaTime));
            }
        }

        // Zooms the camera keeping the world point under `screenPoint` fixed.
        private void ZoomTowards(Vector2 screenPoint, float factor)
        {
            Vector3 before = _cam.ScreenToWorldPoint(screenPoint);
            // When the size is already at a limit, before equals after and the camera does not
            // shift.
            _cam.orthographicSize = Mathf.Clamp(_cam.orthographicSize * factor, MinOrtho, MaxOrtho);
            Vector3 after = _cam.ScreenToWorldPoint(screenPoint);
            // Moving by before minus after puts the original world point back under screenPoint.
            Vector3 adjust = before - after;
            adjust.z = 0f;
            transform.position += adjust;
        }

        private void PushViewRect()
        {
            float halfHeight = _cam.orthographicSize;
            float halfWidth = halfHeight * _cam.aspect;
            Vector3 pos = transform.position;

            // Floor and ceil round outward so that partly visible floors and cells count, then the
            // margins are added. With a FloorHeight of 1, y from 10 to 30 gives floors 6 through
            // 34.
            int floorMin = Mathf.FloorToInt((pos.y - halfHeight) / SnapshotRenderer.FloorHeight) - ViewMarginFloors;
            int floorMax = Mathf.CeilToInt((pos.y + halfHeight) / SnapshotRenderer.FloorHeight) + ViewMarginFloors;
            int cellMin = Mathf.FloorToInt((pos.x - halfWidth) / SnapshotRenderer.CellWidth) - ViewMarginCells;
            int cellMax = Mathf.CeilToInt((pos.x + halfWidth) / SnapshotRenderer.CellWidth) + ViewMarginCells;

            _host.SetViewRect(floorMin, floorMax, cellMin, cellMax);
        }

        /// <summary>Maps a screen point to a logic grid address in the current view.</summary>
        public bool ScreenToGrid(Vector2 screenPoint, out int floor, out int cell)
        {
            // This returns true for every input. Flooring sends negative coordinates to negative
            // indices, so half a cell left of zero is cell -1.
            Vector3 world = _cam.ScreenToWorldPoint(screenPoint);
            cell = Mathf.FloorToInt(world.x / SnapshotRenderer.CellWidth);
            floor = Mathf.FloorToInt(world.y / SnapshotRenderer.FloorHeight);
            return true;
        }

        public Vector3 GridToWorld(int floor, int cell)
        {
            // Returns the lower-left corner of the cell, the point ScreenToGrid floors back to the
            // same address.
            return new Vector3(cell * SnapshotRenderer.CellWidth, floor * SnapshotRenderer.FloorHeight, 0f);
        }

        public Vector3 ScreenToWorld(Vector2 screenPoint)
        {
            Vector3 w = _cam.ScreenToWorldPoint(screenPoint);
            // Zeroing z puts the result on the same plane that GridToWorld uses.
            w.z = 0f;
            return w;
        }

        public void CenterOnWorld(float worldX, float worldY)
        {
            Vector3 pos = transform.position;
            // The camera's depth is kept; the new view rect reaches the host at the next Update.
            transform.position = new Vector3(worldX, worldY, pos.z);
        }

        public void ViewBoundsWorld(out float cx, out float cy, out float halfW, out float halfH)
        {
            // These are the same half extents PushViewRect uses, in world units and without
            // margins.
            halfH = _cam.orthographicSize;
            halfW = halfH * _cam.aspect;
            cx = transform.position.x;
            cy = transform.position.y;
        }
    }
}
