# DigitalOcean virtual machine: a droplet from {image_id} with a generated SSH key, a cloud
# firewall that opens SSH on {ssh_port} to {allowed_ssh_cidr} only, and cloud-init hardening as
# its user data. DigitalOceanProvider fills the placeholders in braces.

terraform {
  required_providers {
    digitalocean = { source = "digitalocean/digitalocean" }
    tls          = { source = "hashicorp/tls" }
    local        = { source = "hashicorp/local" }
  }
}

provider "digitalocean" {}

resource "tls_private_key" "ssh" {
  algorithm = "RSA"
  rsa_bits  = 4096
}

resource "local_sensitive_file" "ssh_key" {
  content         = tls_private_key.ssh.private_key_pem
  filename        = "${path.module}/{resource_name}-key.pem"
  file_permission = "0400"
}

resource "digitalocean_ssh_key" "main" {
  name       = "{resource_name}-key"
  public_key = tls_private_key.ssh.public_key_openssh
}

resource "digitalocean_droplet" "main" {
  name     = "{resource_name}"
  image    = "{image_id}"
  size     = "{instance_type}"
  region   = "{region}"
  ssh_keys = [digitalocean_ssh_key.main.fingerprint]
  tags     = ["spinup", "security-hardened-{security_hardened}"]

  user_data = <<EOT
{cloud_init_config}
EOT
}

resource "digitalocean_firewall" "main" {
  name        = "{resource_name}-fw"
  droplet_ids = [digitalocean_droplet.main.id]

  inbound_rule {
    protocol         = "tcp"
    port_range       = "{ssh_port}"
    source_addresses = ["{allowed_ssh_cidr}"]
  }

  outbound_rule {
    protocol              = "tcp"
    port_range            = "1-65535"
    destination_addresses = ["0.0.0.0/0", "::/0"]
  }

  outbound_rule {
    protocol              = "udp"
    port_range            = "1-65535"
    destination_addresses = ["0.0.0.0/0", "::/0"]
  }
}

output "resource_id" {
  value = digitalocean_droplet.main.id
}

output "public_ip" {
  value = digitalocean_droplet.main.ipv4_address
}

output "admin_username" {
  value = "root"
}

output "ssh_key_file" {
  value = abspath(local_sensitive_file.ssh_key.filename)
}

output "ssh_connection" {
  value = "ssh -i ${abspath(local_sensitive_file.ssh_key.filename)} -p {ssh_port} root@${digitalocean_droplet.main.ipv4_address}"
}

output "security_hardening" {
  value = "{security_summary}"
}
