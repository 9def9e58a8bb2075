/*
 * Drives a lift car between a low and a high deck on a power piece, sharing its position through
 * the piece's ZDO as a fraction from 0 (low) to 1 (high). Command only sets the target floor. Each
 * frame the server moves the stored fraction toward that target, other peers just read it, and
 * every peer places the car from it. LateUpdate then carries the local player by the distance the
 * car moved in that frame. The car and four call posts are built as cube primitives when missing
 * and reused when present.
 */
using UnityEngine;

namespace DvergrSkyTram
{
    public class TramLift : MonoBehaviour
    {
        /// <summary>
        /// Car position as a fraction between the two decks.
        /// </summary>
        public const string KeyHeight = "tram_lift";
        /// <summary>
        /// Target floor; 0 sends the car down and any other value sends it up.
        /// </summary>
        public const string KeyTarget = "tram_lift_to";
        /// <summary>
        /// Power anchor in the piece's local space, one float per axis, written by the server.
        /// </summary>
        public const string KeyAnchorX = "tram_ax";
        public const string KeyAnchorY = "tram_ay";
        public const string KeyAnchorZ = "tram_az";

        private const float MetresPerSecond = 6f;
        /// <summary>
        /// Fallback car thickness when TramPiece gives none.
        /// </summary>
        private const float Thick = 0.28f;

        private Transform m_car;
        /// <summary>
        /// How far the car moved in the last Update; LateUpdate applies it to the player.
        /// </summary>
        private Vector3 m_delta;
        private bool m_anchorWritten;

        /// <summary>
        /// The car is built before Apply, which does nothing without it, so it appears at the
        /// stored height at once.
        /// </summary>
        private void Awake()
        {
            EnsureVisuals();
            Apply( Read() );
        }

        private void Update()
        {
            if ( m_car == null || !TramPiece.PowerReady ) return;

            Vector3 frame = m_car.position;
            ZDO zdo = Zdo();
            // Without a ZDO the car rests at the low deck and carries no one.
            if ( zdo == null ) { Apply( 0f ); m_delta = Vector3.zero; return; }

            RememberAnchor( zdo );

            bool server = ZNet.instance == null || ZNet.instance.IsServer();
            bool ghost = Ghost();
            float t;

            if ( server && !ghost )
            {
                // Speed is in metres per second, so the step is that speed as a fraction of the
                // deck gap. A 12 m gap moves 0.5 per second, so a full trip takes 2 seconds; gaps
                // under 1 m count as 1 m.
                float range = Mathf.Max( 1f, TramPiece.PowerLiftHigh - TramPiece.PowerLiftLow );
                float step = MetresPerSecond / range * Time.deltaTime;
                float goal = zdo.GetInt( KeyTarget ) == 0 ? 0f : 1f;

                float held = zdo.GetFloat( KeyHeight );
                float next = Mathf.MoveTowards( held, goal, step );
                // Written only when it changes, so a car at rest doesn't set the ZDO every frame.
                if ( Mathf.Abs( next - held ) > 1e-5f ) zdo.Set( KeyHeight, next );
                t = next;
            }
            else
            {
                // Clients and placement ghosts follow the stored value.
                t = zdo.GetFloat( KeyHeight );
            }

            Apply( t );
            m_delta = m_car.position - frame;
        }

        /// <summary>
        /// Runs after Update has moved the car. The player moves by the same distance only when
        /// inside the car's footprint and within the standing height band, which is in metres
        /// above the car's top, not in the car's thin scaled space.
        /// </summary>
        private void LateUpdate()
        {
            if ( m_delta.sqrMagnitude < 1e-7f || m_car == null ) return;

            Player player = Player.m_localPlayer;
            if ( player == null ) return;

            Vector3 feet = player.transform.position;
            Vector3 local = m_car.InverseTransformPoint( feet );
            // The car is a scaled unit cube, so local x and z run from -0.5 to 0.5 over its top;
            // 0.62 allows a margin past the edge.
            if ( Mathf.Abs( local.x ) > 0.62f ) return;
            if ( Mathf.Abs( local.z ) > 0.62f ) return;
            // A local y of 0.5 is the car's top face, and the scale turns the offset into metres.
            float above = ( local.y - 0.5f ) * m_car.lossyScale.y;
            if ( above < -0.35f || above > 2.6f ) return;

            CharacterController cc = player.GetComponent<CharacterController>();
            // The controller is off while the transform is set, so it can't override the new
            // position.
            if ( cc != null ) cc.enabled = false;

            player.transform.position = feet + m_delta;

            if ( cc != null ) cc.enabled = true;
        }

        /// <summary>
        /// Handles a floor request. The ZDO must be a DFG_SkyTramPower piece, and the sender's
        /// player must be within 64 m of it. Only the target is set; Update moves the car.
        /// </summary>
        internal static void Command( long sender, ZDOID id, int floor )
        {
            ZDOMan man = ZDOMan.instance;
            ZDO zdo = ( man != null ) ? man.GetZDO( id ) : null;
            if ( zdo == null ) return;
            if ( zdo.GetPrefab() != "DFG_SkyTramPower".GetStableHashCode() ) return;

            Player player = TramFlight.PlayerOf( sender );
            if ( player == null ) return;
            if ( Vector3.Distance( player.transform.position, zdo.GetPosition() ) > 64f ) return;

            zdo.Set( KeyTarget, floor != 0 ? 1 : 0 );
        }

        /// <summary>
        /// Puts the car's top face at the deck height for t. The cube is centred on its position,
        /// so it is lowered by half its scaled thickness; a thickness of 0.28 lowers it by 0.14.
        /// </summary>
        private void Apply( float t )
        {
            if ( m_car == null ) return;

            m_car.localRotation = Quaternion.Euler( 0f, TramPiece.PowerLiftYaw, 0f );

            float y = Mathf.Lerp( TramPiece.PowerLiftLow, TramPiece.PowerLiftHigh, Mathf.Clamp01( t ) );
            float rest = m_car.localScale.y * 0.5f;
            m_car.localPosition = new Vector3( TramPiece.PowerLiftX, y - rest, TramPiece.PowerLiftZ );
        }

        private float Read()
        {
            ZDO zdo = Zdo();
            return ( zdo != null ) ? zdo.GetFloat( KeyHeight ) : 0f;
        }

        /// <summary>
        /// Only on the server, once per component, and skipped for ghosts and when PowerAnchorLocal
        /// is the zero vector.
        /// </summary>
        private void RememberAnchor( ZDO zdo )
        {
            if ( m_anchorWritten || Ghost() ) return;
            if ( ZNet.instance != null && !ZNet.instance.IsServer() ) return;

            Vector3 local = TramPiece.PowerAnchorLocal;
            if ( local == Vector3.zero ) return;

            zdo.Set( KeyAnchorX, local.x );
            zdo.Set( KeyAnchorY, local.y );
            zdo.Set( KeyAnchorZ, local.z );
            m_anchorWritten = true;
        }

        /// <summary>
        /// The car's size comes from TramPiece when set; otherwise it is a square at least 1.6 m
        /// wide. The car carries a TramLiftCall with Floor -1, and each post carries one for its
        /// own floor.
        /// </summary>
        private void EnsureVisuals()
        {
            int layer = gameObject.layer;
            Material wrought = BorrowedMaterial();

            Transform existing = transform.Find( "PowerLift" );
            if ( existing == null )
            {
                GameObject car = GameObject.CreatePrimitive( PrimitiveType.Cube );
                car.name = "PowerLift";
                car.layer = layer;
                car.transform.SetParent( transform, false );
                float full = Mathf.Max( 1.6f, TramPiece.PowerLiftHalf * 2f );
                float len = ( TramPiece.PowerLiftSizeX > 0.2f ) ? TramPiece.PowerLiftSizeX : full;
                float wid = ( TramPiece.PowerLiftSizeZ > 0.2f ) ? TramPiece.PowerLiftSizeZ : full;
                float thk = ( TramPiece.PowerLiftThick > 0.05f ) ? TramPiece.PowerLiftThick : Thick;
                car.transform.localScale = new Vector3( len, thk, wid );
                if ( wrought != null )
                {
                    Renderer shown = car.GetComponent<Renderer>();
                    if ( shown != null ) shown.sharedMaterial = wrought;
                }
                car.AddComponent<TramLiftCall>().Floor = -1;
                existing = car.transform;
            }
            m_car = existing;

            PlacePost( "PowerCallLowA", 0, TramPiece.PowerDoorAX, TramPiece.PowerDoorAZ, false, layer, wrought );
            PlacePost( "PowerCallLowB", 0, TramPiece.PowerDoorBX, TramPiece.PowerDoorBZ, false, layer, wrought );
            PlacePost( "PowerCallHighA", 1, TramPiece.PowerDoorAX, TramPiece.PowerDoorAZ, true, layer, wrought );
            PlacePost( "PowerCallHighB", 1, TramPiece.PowerDoorBX, TramPiece.PowerDoorBZ, true, layer, wrought );
        }

        /// <summary>
        /// Posts are created once but placed on every call. A 1.5 m post centred 0.9 m above the
        /// deck runs from 0.15 m to 1.65 m above it.
        /// </summary>
        private void PlacePost( string name, int floor, float x, float z, bool high, int layer, Material material )
        {
            Transform existing = transform.Find( name );
            GameObject post;
            if ( existing == null )
            {
                post = GameObject.CreatePrimitive( PrimitiveType.Cube );
                post.name = name;
                post.layer = layer;
                post.transform.SetParent( transform, false );
                post.transform.localScale = new Vector3( 0.45f, 1.5f, 0.35f );
                if ( material != null )
                {
                    Renderer shown = post.GetComponent<Renderer>();
                    if ( shown != null ) shown.sharedMaterial = material;
                }
                post.AddComponent<TramLiftCall>().Floor = floor;
            }
            else
            {
                post = existing.gameObject;
            }

            float deck = high ? TramPiece.PowerLiftHigh : TramPiece.PowerLiftLow;
            post.transform.localPosition = new Vector3( x, deck + 0.9f, z );
        }

        /// <summary>
        /// Takes the first material on a renderer whose name doesn't start with "Power", so the car
        /// and posts never borrow from each other.
        /// </summary>
        private Material BorrowedMaterial()
        {
            Renderer[] all = GetComponentsInChildren<Renderer>( true );
            foreach ( Renderer r in all )
            {
                if ( r == null || r.sharedMaterial == null ) continue;
                if ( r.gameObject.name.StartsWith( "Power" ) ) continue;
                return r.sharedMaterial;
            }
            return null;
        }

        /// <summary>
        /// Ghost layer index, looked up on first use; int.MinValue means it hasn't been looked up
        /// yet.
        /// </summary>
        private int m_ghostLayer = int.MinValue;

        /// <summary>
        /// Null when there is no ZNetView or when getting its ZDO throws.
        /// </summary>
        private ZDO Zdo()
        {
            ZNetView view = GetComponent<ZNetView>();
            if ( view == null ) return null;
            try { return view.GetZDO(); } catch { return null; }
        }

        /// <summary>
        /// A missing layer gives -1, so nothing counts as a ghost.
        /// </summary>
        private bool Ghost()
        {
            if ( m_ghostLayer == int.MinValue ) m_ghostLayer = LayerMask.NameToLayer( "ghost" );
            return m_ghostLayer >= 0 && gameObject.layer == m_ghostLayer;
        }
    }
}
