/*
 * Static string slot for passing one value between parts of the program.
 */
using UnityEngine;

////////////////////////////////////////////
/// ゲーム - 引数用
/// Date 2020/08/04
/// LastUpdate 2020/08!07
///////////////////////////////////////////



public class Transfer
{
    static public string Str;

}
