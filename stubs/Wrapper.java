// Stand-in for the certificate applet's entry class: it uses no certificate and
// prints one line of JSON made from the arguments that it was given.
package com.welnenia.ra.chrome;

public class Wrapper {
    public static void main(String[] args) {
        String input = String.join(" ", args).replace("\\", "\\\\").replace("\"", "\\\"");
        System.out.println("{\"message\":\"ok\",\"input\":\"" + input + "\"}");
    }
}
