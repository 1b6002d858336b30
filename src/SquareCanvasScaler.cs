/*
 * A CanvasScaler that matches the reference height on landscape screens and the reference width
 * otherwise, re-checked in Awake, OnEnable, Start and every Update before the base runs.
 */
using UnityEngine;
using UnityEngine.UI;

public class SquareCanvasScaler : CanvasScaler
{
	private void SetMatchWidthOrHeight()
	{
		if( Screen.height < Screen.width )
		{
			 matchWidthOrHeight = 1.0f; //match height
		}
		else
		{
			matchWidthOrHeight = 0.0f; //match width
		}
	}

	protected override void OnEnable()
	{
		SetMatchWidthOrHeight();
		base.OnEnable();
	}

	protected override void Awake()
	{
		SetMatchWidthOrHeight();
		base.Awake();
	}

	protected override void Start()
	{
		SetMatchWidthOrHeight();
		base.Start();
	}

	protected override void Update()
	{
		SetMatchWidthOrHeight();
		base.Update();
	}
}
