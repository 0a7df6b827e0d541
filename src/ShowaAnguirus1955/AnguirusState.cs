/*
 * Names twelve states, from Idle and Seeking to Down, GetUp and Dead.
 */
namespace ShowaAnguirus1955
{
    public enum AnguirusState { Idle, Seeking, Walk, Run, Turn, Ready, Attack, Hit, Down, GetUp, Blocked, Dead }
}
