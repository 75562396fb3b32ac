/// <summary>
/// Holds fixed update settings: the running version string reported by UpdateClient.State, the feed
/// address, and two RSA public keys, current and legacy, in the XML key-value form that .NET RSA
/// providers import. Each key has a Base64 modulus and the exponent AQAB.
/// </summary>
internal static class UpdateTrust {
    public const string CurrentVersion="2.2.2";
    public const string FeedUrl="https://updates.example/updates/resource-center/stable.json";
    public const string PublicKey="<RSAKeyValue><Modulus>vwzEYvNlxuTPSMnCECOvnKl65DfKXDL1EFUImnaWuHacWW8Ce8VCuh2CxUZnoEHeFINZfhO/rFFCAzbfHYa6Yuqnx7q0MPsw8zOq9n6n0Y/1twNtaLoXqCu2R0eaqwif84EIUNH5goebm7AGVMXzZamgULN5dV3U6vAK/IGXd2OluppRaPtKgHdJc/xd4NGFeiJTubu8aSa85SYC2ZNIYyfLRkh/8hW1XJml+S17eRxTqVt6JOxrWsqMTyoaLEGeWqEzNibS3jfgOsKfz8k3lGlbDFEq43kAetjJm2zndq71kmhktFeTv4J5AU4s5tQNmXUcB4gXw1yTa8bOk/PqFg6aNdCo5fEO6k7Oge6ue+O1yeWzter9daO+XjgoiEWWiIhzYuHfMkNQrR6ZSWIN5abQLuTSPTaHzgjkgGoA+1YEJsGWvuF7s6MpQHtNdbh1PPWrkk+zqq+eNb4iuooAWyc3VofR9NLrLzxIk/Db9k7frC81o8ryLKVDgvYU+Btd</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    public const string LegacyPublicKey="<RSAKeyValue><Modulus>tzIqKzGjmoGHZdBttLfn7fQhpqffwZUh0qghs/wQIXDv+4YitDd2Z0RxUAYtfge3vWqeBcmlr3xfuyGTe+dTBzeBCr4vjVDghFzO3mQ321c+nUOuZklzr4f9btkS7zE4dwoybZkII/+jLdWnne05f8Vr53Bx9cTLxfMGLxNTH6KgOUSAnbQWnCiMBfBXP7DRyMoYClOL4EbgFEifWcH4uCtQBw++cUYA/HhsxlnDTWa/z13X0QXedZ3NHSS5gV4Wuj3zyxSZbhj6jliF9ABn8pZQtCb0Z640qurPXTPdLyHT6sgUMq5Sq03Tiqby05D9Yp8wKTq1Jk5i+HdLeNs8H8wS/A+78chbzz8tn9OiVBx+E3T9MQuXPOYvhsqRZqKTjFLOe7W02hPx8gmKIahonQg+CEv8ebMJbumAeawXnzFsIhnlFYP864ssKQ8xCaCnRvzNW258Kt+rLitzlqHd6h3B6wbFxbF7RYSOltjTbkdV/bD4hS39E7MCFTBKkQtV</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
}
