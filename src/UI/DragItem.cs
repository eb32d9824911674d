/*
 * Turns pointer input on a tile into callbacks. A press held 0.35 unscaled seconds without
 * dragging fires held, then released on lift. Drags fire began, moved and ended only when canDrag
 * allows them.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
namespace Okey17.UI{
public class DragItem:MonoBehaviour,IBeginDragHandler,IDragHandler,IEndDragHandler,IPointerClickHandler,IPointerDownHandler,IPointerUpHandler{
public int tileId=-1,slot=-1;public DragSource source;public Func<DragItem,bool> canDrag;
public Action<DragItem,PointerEventData> began,moved,ended,clicked;
public Action<DragItem> held,released;
public const float HoldSeconds=0.35f;
public bool Held{get;private set;}
public void OnPointerDown(PointerEventData e){pressed=true;Held=false;downAt=Time.unscaledTime;}
public void OnPointerUp(PointerEventData e){pressed=false;if(Held&&!dragging)released?.Invoke(this);}
void Update(){if(!pressed||dragging||Held||Time.unscaledTime-downAt<HoldSeconds)return;Held=true;held?.Invoke(this);}
bool dragging,pressed;float downAt;
/// <summary>
/// A null canDrag permits every drag; a refused drag leaves dragging false, so OnDrag and OnEndDrag
/// stay silent.
/// </summary>
public void OnBeginDrag(PointerEventData e){dragging=canDrag==null||canDrag(this);if(dragging)began?.Invoke(this,e);}
public void OnDrag(PointerEventData e){if(dragging)moved?.Invoke(this,e);}
public void OnEndDrag(PointerEventData e){if(!dragging)return;dragging=false;ended?.Invoke(this,e);}
/// <summary>
/// No click is reported after a drag or a hold.
/// </summary>
public void OnPointerClick(PointerEventData e){if(!e.dragging&&!Held)clicked?.Invoke(this,e);}
}}
