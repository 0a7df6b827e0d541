/*
 * Keeps a rigidbody from moving upward. Step snaps it onto nearby support, clears upward velocity
 * and stores the current height as a ceiling. LimitRise then pulls the body back whenever it rises
 * more than Skin above that ceiling. Reset stops the clamping until the next Step. Because this is
 * a struct, it must be called on a stored variable, or the state is lost on a copy.
 */
using UnityEngine;

namespace KaijuProject
{
    struct KaijuGroundGravity
    {
        const float Skin=0.08f;
        bool tracking;
        float ceiling;

        public void Reset(){tracking=false;}
        public bool Step(Rigidbody body,bool hasFloor,float supportHeight){
            LimitRise(body);
            var p=body.position;
            var v=body.velocity;
            // Support only counts within 0.25 below to 0.8 above the body. For example, at y=10 a
            // support height from 9.75 to 10.8 is accepted.
            bool support=hasFloor&&supportHeight>=p.y-0.25f&&supportHeight<=p.y+0.8f;
            if(support&&p.y<supportHeight-Skin){p.y=supportHeight;body.position=p;v.y=0f;}
            if(v.y>0f)v.y=0f;
            body.velocity=v;
            ceiling=p.y;tracking=true;
            return support;
        }
        public void LimitRise(Rigidbody body){
            if(!tracking||body==null||body.isKinematic)return;
            var p=body.position;
            if(p.y>ceiling+Skin){p.y=ceiling;body.position=p;}
            var v=body.velocity;
            if(v.y>0f){v.y=0f;body.velocity=v;}
        }
    }
}
