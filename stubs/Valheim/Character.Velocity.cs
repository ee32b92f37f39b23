// Stand-in for the game's Character velocity: the speed its last move gave it (a rider's mount sets it).
using UnityEngine;

public partial class Character
{
    private Vector3 m_currentVel;
    internal void SetVelocity(Vector3 velocity) => m_currentVel = velocity;
}
