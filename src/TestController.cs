using UnityEngine;
using UnityEngine.UI;
using Kakera;

public class TestController : MonoBehaviour
{
	[SerializeField] private Unimgpicker imagePicker;

	// Use this for initialization
	void Start()
	{

	}

	void Awake()
	{
		// The handler is registered in Awake so it is in place before a pick can finish.
		imagePicker.Completed += (string path) =>
		{
			print(path);
		};
	}

	// Update is called once per frame
	void Update()
	{

	}

	public void OnClickStart()
	{
		imagePicker.Show("hoge", "fuga", 1024);
	}
}
