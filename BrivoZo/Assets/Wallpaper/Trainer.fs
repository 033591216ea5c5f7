#version 120

// Trainer wallpaper: a slow blue plasma over the background image's texture coordinates.
// time is in seconds; left unset it stays 0 and the plasma stands still.
uniform float time;

void main()
{
    vec2 p = gl_TexCoord[0].st * vec2(8.0, 5.0);
    float v = sin(p.x + time * 0.7)
            + sin(p.y * 1.3 - time * 0.5)
            + sin((p.x + p.y) * 0.7 + time * 0.3)
            + sin(length(p - vec2(4.0, 2.5)) * 1.5 - time);
    v = v * 0.125 + 0.5;
    vec3 c = mix(vec3(0.02, 0.05, 0.16), vec3(0.10, 0.35, 0.75), v);
    gl_FragColor = vec4(c, 1.0) * gl_Color;
}
