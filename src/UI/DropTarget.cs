/*
 * Passes DragItem drops to dropped, first recording where across the target the pointer landed.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
namespace Okey17.UI{
public class DropTarget:MonoBehaviour,IDropHandler{
public DropKind kind;public int index=-1;public Action<DropTarget,DragItem> dropped;
public float dropX;
/// <summary>
/// dropX is the offset from centre as a fraction of width: 25 units right on a 100-wide rect gives
/// 0.25; a failed conversion or zero width gives 0.
/// </summary>
public void OnDrop(PointerEventData e){if(e.pointerDrag==null)return;var d=e.pointerDrag.GetComponent<DragItem>();if(d==null)return;var r=(RectTransform)transform;dropX=RectTransformUtility.ScreenPointToLocalPointInRectangle(r,e.position,e.pressEventCamera,out var p)&&r.rect.width>0?(p.x-r.rect.center.x)/r.rect.width:0f;dropped?.Invoke(this,d);}
}}
